/*
 * Command-line driver for the server library. With Install as the third argument it creates both
 * databases and the web site. Otherwise it reads the site's configuration, sets up the shared
 * Pulse database controller and a LiveHelpServerController, and calls one method by reflection.
 * The remaining arguments are converted from text to that method's parameter types, then the
 * result and any out parameters are printed. An exception thrown inside the method prints as its
 * type and message and gives exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using B3.InstallFeedbackServerKit;
using B3.LiveHelpInstallerKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpServerKit;

namespace LibraryExample
{
    /// <summary>
    /// Starts the server library as the Pulse web site does (site configuration, shared Pulse database controller,
    /// a LiveHelpServerController with the e-mail web site URL) and runs one job, printing what comes back.
    ///   LibraryExample SITE URL [Type.]Method [ARGUMENT ...]
    /// Type is LiveHelpServerController (default), LiveHelpServerLicenseController or PulseDatabaseController.
    ///   LibraryExample SITE URL Install SQLSERVER FEEDBACKDB PULSEDB USER PASSWORD
    /// creates the two databases with the installer classes and the web site folder with its configuration.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Arguments are indexed without checks, so fewer than three arguments, or fewer than
            // eight for Install, throws IndexOutOfRangeException.
            string site = args[0];
            if (args[2] == "Install")
            {
                Install(site, args[1], args[3], args[4], args[5], args[6], args[7]);
                return 0;
            }

            var config = new FeedbackServerWebSiteConfiguration(site, "/");
            // InitShared must run before PulseDatabaseController.Shared is read below.
            PulseDatabaseController.InitShared(config.SQLServer, config.DatabaseName, config.PulseDatabaseName, config.SQLUsername, config.SQLPassword);
            var controller = new LiveHelpServerController(site, config.SQLServer, config.DatabaseName, config.SQLUsername, config.SQLPassword, new Url(args[1]));

            // Only the Type.Method form picks another target; an unknown type name falls back to
            // the controller, and a bare method name keeps it.
            string[] job = args[2].Split('.');
            object target = controller;
            if (job.Length == 2)
            {
                target = job[0] == "PulseDatabaseController" ? PulseDatabaseController.Shared
                    : job[0] == "LiveHelpServerLicenseController" ? new LiveHelpServerLicenseController() : (object)controller;
            }
            string[] values = args.Skip(3).ToArray();
            // Matches on name and on arity, counting out parameters on top of the given values.
            // PulseDatabaseController.GenerateAuthenticationKeys with no values matches its two
            // out parameters, because 0 + 2 = 2. Among overloads with equal arity the first one
            // wins, and no match throws InvalidOperationException.
            MethodInfo method = target.GetType().GetMethods().First(m => m.Name == job.Last() && m.GetParameters().Length == values.Length
                + m.GetParameters().Count(p => p.IsOut));
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            // v advances only over in parameters, so out slots stay null and consume no value.
            for (int i = 0, v = 0; i < parameters.Length; i++)
            {
                arguments[i] = parameters[i].IsOut ? null : Convert(values[v++], parameters[i].ParameterType);
            }
            try
            {
                // Static methods get a null target, and Invoke writes out values back into the
                // arguments array, which the loop below prints.
                Print(method.Invoke(method.IsStatic ? null : target, arguments));
            }
            catch (TargetInvocationException e)
            {
                // Only exceptions thrown inside the invoked method are caught here; conversion and
                // lookup errors escape Main.
                Console.WriteLine("{0}: {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                return 1;
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsOut)
                {
                    Console.WriteLine("{0} = {1}", parameters[i].Name, arguments[i]);
                }
            }
            return 0;
        }

        private static void Install(string site, string url, string server, string feedbackDatabase, string pulseDatabase, string user, string password)
        {
            new DatabaseCreator { ServerName = server, DatabaseName = feedbackDatabase, Username = user, Password = password }.Install();
            new PulseDatabaseCreator { ServerName = server, DatabaseName = pulseDatabase, SqlUsername = user, SqlPassword = password }.Install();
            FeedbackServerWebSite.CopyTo(site);
            var config = new FeedbackServerWebSiteConfiguration(site, "/");
            config.SQLServer = server;
            config.DatabaseName = feedbackDatabase;
            config.PulseDatabaseName = pulseDatabase;
            config.SQLUsername = user;
            config.SQLPassword = password;
            config.PulseServer = url;
            // A new GUID becomes the site's secret key.
            config.SecretKey = Guid.NewGuid().ToString();
            config.Save();
            Console.WriteLine("Installed {0} and {1}; web site {2}", feedbackDatabase, pulseDatabase, site);
        }

        /// <summary>Turns a command-line value into a parameter: lists are comma separated, a user profile is
        /// Name=Value pairs separated by ';', an XML document is its text, browser capabilities are "browser/version/platform".</summary>
        private static object Convert(string value, Type type)
        {
            // The literal text null passes a null argument for any type.
            if (value == "null")
            {
                return null;
            }
            if (type == typeof(List<string>))
            {
                return value.Split(',').ToList();
            }
            if (type == typeof(UserProfile))
            {
                var profile = new UserProfile(null);
                foreach (string pair in value.Split(';'))
                {
                    // The key is the text before the first '=' and the value is everything after
                    // it, so "Name=a=b" sets Name to "a=b"; a pair with no '=' uses the whole pair
                    // as both key and value.
                    profile.Items[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
                }
                return profile;
            }
            if (type == typeof(XmlDocument))
            {
                var doc = new XmlDocument();
                doc.LoadXml(value);
                return doc;
            }
            if (type == typeof(HttpBrowserCapabilities))
            {
                // Needs three parts, as in "IE/11/Windows"; fewer parts throw
                // IndexOutOfRangeException.
                string[] parts = value.Split('/');
                return new HttpBrowserCapabilities { Capabilities = new Hashtable { { "browser", parts[0] }, { "version", parts[1] }, { "platform", parts[2] } } };
            }
            if (type == typeof(Guid))
            {
                return new Guid(value);
            }
            // Nullable types convert to their underlying type, so an int? parameter given "5"
            // receives 5.
            return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }

        private static void Print(object result)
        {
            // XmlNode is tested before IEnumerable because nodes enumerate their children, and
            // dictionaries likewise come before the general case; strings are excluded so they
            // print whole. A null result prints nothing.
            if (result is XmlNode)
            {
                Console.WriteLine(((XmlNode)result).OuterXml);
            }
            else if (result is IDictionary)
            {
                foreach (DictionaryEntry entry in (IDictionary)result)
                {
                    Console.WriteLine("{0}: {1}", entry.Key, Describe(entry.Value));
                }
            }
            else if (result is IEnumerable && !(result is string))
            {
                foreach (object item in (IEnumerable)result)
                {
                    Console.WriteLine(Describe(item));
                }
            }
            else if (result != null)
            {
                Console.WriteLine(Describe(result));
            }
        }

        private static string Describe(object item)
        {
            if (item is UserProfile)
            {
                return string.Join("; ", ((UserProfile)item).Items.Select(i => i.Key + "=" + i.Value));
            }
            if (item is IDictionary<string, object>)
            {
                return string.Join("; ", ((IDictionary<string, object>)item).Select(i => i.Key + "=" + i.Value));
            }
            if (item is IEnumerable && !(item is string))
            {
                // Nested collections recurse through Describe and are flattened into one line
                // separated by "; ".
                return string.Join("; ", ((IEnumerable)item).Cast<object>().Select(Describe));
            }
            if (item is Exception)
            {
                return item.GetType().Name + ": " + ((Exception)item).Message;
            }
            if (item is FeedbackHelpSystem)
            {
                var system = (FeedbackHelpSystem)item;
                return string.Format("{0} {1} {2}", system.LiveHelpID, system.LiveHelpKey, system.HelpSystemName);
            }
            return item == null ? "null" : item.ToString();
        }
    }
}
