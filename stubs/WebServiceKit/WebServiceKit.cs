// Stand-in for the maker's general framework TELTATRO.WebServiceKit (outside code that cannot be had):
// the configuration of a web site is the appSettings section of the web.config in the site's folder.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.WebServiceKit
{
    /// <summary>The attributes of a web site, kept in its folder's web.config (appSettings).</summary>
    public class WebSiteConfiguration
    {
        private readonly string mPath;
        private readonly XmlDocument mDocument = new XmlDocument();

        /// <param name="webSite">The web site folder; null means the running site, else the registry value PulseServerWebSite.</param>
        /// <param name="virtualPath">The application's virtual path within the site ("/").</param>
        public WebSiteConfiguration(string webSite, string virtualPath)
        {
            string folder = webSite ?? HostingEnvironment.ApplicationPhysicalPath ?? Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null)
                ?? AppDomain.CurrentDomain.BaseDirectory;
            mPath = Path.Combine(Path.Combine(folder, (virtualPath ?? "/").Trim('/')), "web.config");
            if (File.Exists(mPath))
            {
                mDocument.Load(mPath);
            }
            else
            {
                mDocument.LoadXml("<configuration><appSettings /></configuration>");
            }
        }

        public string LookupAttributeString(string attribute, string defaultValue)
        {
            XmlElement entry = Find(attribute);
            return entry != null ? entry.GetAttribute("value") : (string)GetDefaultAttributeValue(attribute, defaultValue);
        }

        public bool LookupAttributeBool(string attribute)
        {
            bool value;
            return bool.TryParse(LookupAttributeString(attribute, null), out value) && value;
        }

        public void SetAttributeString(string attribute, string value)
        {
            XmlElement entry = Find(attribute);
            if (value == null)
            {
                if (entry != null)
                {
                    entry.ParentNode.RemoveChild(entry);
                }
                return;
            }
            if (entry == null)
            {
                entry = mDocument.CreateElement("add");
                entry.SetAttribute("key", attribute);
                AppSettings.AppendChild(entry);
            }
            entry.SetAttribute("value", value);
        }

        public void SetAttribute(string attribute, object value)
        {
            SetAttributeString(attribute, value == null ? null : value.ToString());
        }

        public virtual object GetDefaultAttributeValue(string attribute, object defValue)
        {
            return defValue;
        }

        /// <summary>Writes the configuration to the site's web.config.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mPath));
            mDocument.Save(mPath);
        }

        public object GetDefaultValue(PropertyPath path, object defValue)
        {
            return GetDefaultAttributeValue(path[1], defValue);
        }

        public void SetProperty(PropertyPath path, object value)
        {
            SetAttribute(path[1], value);
        }

        public object TryGetProperty(PropertyPath path, object defValue)
        {
            XmlElement entry = Find(path[1]);
            return entry != null ? entry.GetAttribute("value") : defValue;
        }

        private XmlElement AppSettings
        {
            get
            {
                XmlElement settings = mDocument.DocumentElement["appSettings"];
                return settings ?? (XmlElement)mDocument.DocumentElement.AppendChild(mDocument.CreateElement("appSettings"));
            }
        }

        private XmlElement Find(string attribute)
        {
            return AppSettings.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "add" && e.GetAttribute("key") == attribute);
        }
    }

    /// <summary>The running ASP.NET application; null outside a web request.</summary>
    public class WebApplication
    {
        public static WebApplication Shared
        {
            get { return HttpContext.Current == null ? null : new WebApplication(); }
        }

        public IUrl RequestUrl
        {
            get { return new Url(HttpContext.Current.Request.Url.ToString()); }
        }
    }
}
