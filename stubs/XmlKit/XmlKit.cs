// Stand-in for the maker's general framework TELTATRO.XmlKit (outside code that cannot be had):
// XML helpers, only the members the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    public static class XmlNodeWrapper
    {
        public static string GetAttributeString(this XmlNode node, string name, string defaultValue = null)
        {
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? defaultValue : attribute.Value;
        }

        public static int GetAttributeInt(this XmlNode node, string name, int defaultValue = 0)
        {
            int value;
            return int.TryParse(GetAttributeString(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue = false)
        {
            bool value;
            return bool.TryParse(GetAttributeString(node, name), out value) ? value : defaultValue;
        }

        public static DateTime GetAttributeDateTime(this XmlNode node, string name, DateTime defaultValue)
        {
            DateTime value;
            return DateTime.TryParse(GetAttributeString(node, name), out value) ? value : defaultValue;
        }

        public static StringList GetAttributeStringList(this XmlNode node, string name, char delimiter)
        {
            return new StringList(GetAttributeString(node, name), delimiter);
        }

        /// <summary>Writes a value as text (dates in the current culture, as DateTime.Parse reads them); null removes the attribute.</summary>
        public static void SetAttribute(this XmlNode node, string name, object value)
        {
            if (value == null)
            {
                ((XmlElement)node).RemoveAttribute(name);
                return;
            }
            string text = value is IFormattable && !(value is DateTime) ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            ((XmlElement)node).SetAttribute(name, text);
        }

        public static void SetAttributeString(this XmlNode node, string name, string value)
        {
            SetAttribute(node, name, value);
        }

        public static XmlNode AddChild(this XmlNode node, string name)
        {
            XmlDocument doc = node as XmlDocument ?? node.OwnerDocument;
            return node.AppendChild(doc.CreateElement(name));
        }

        public static XmlNode LookupChild(this XmlNode node, string name)
        {
            return node.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == name);
        }

        public static XmlNodeList LookupChildren(this XmlNode node, string name)
        {
            return node.SelectNodes(XmlConvert.EncodeName(name));
        }

        public static XmlNodeList LookupDecendants(this XmlNode node, string name)
        {
            return node.SelectNodes(".//" + XmlConvert.EncodeName(name));
        }

        public static XmlNode LookupDecendantWithId(this XmlNode node, string id)
        {
            return node.SelectNodes(".//*").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("id") == id);
        }

        public static IEnumerable<XmlNode> LookupDescendantsWithAttribute(this XmlNode node, string name, string attribute, string value)
        {
            return node.SelectNodes(".//" + name).OfType<XmlElement>().Where(e => e.GetAttribute(attribute) == value).Cast<XmlNode>().ToList();
        }
    }

    public static class XmlDocumentWrapper
    {
        public static XmlNode CreateElement(XmlDocument doc, string name) { return doc.CreateElement(name); }

        public static void Load(XmlDocument doc, IUrl url)
        {
            doc.XmlResolver = null;
            doc.Load(url.ToFileSystemPath());
        }
    }

    /// <summary>Builds a detached element.</summary>
    public class XmlNodeCreator
    {
        private readonly XmlElement mNode;

        public XmlNodeCreator(string name) { mNode = new XmlDocument().CreateElement(name); }

        public XmlNode Node { get { return mNode; } }

        public string OuterXml { get { return mNode.OuterXml; } }

        public void AppendInnerXml(string xml) { mNode.InnerXml += xml; }

        public void SetAttribute(string name, object value) { XmlNodeWrapper.SetAttribute(mNode, name, value); }
    }
}
