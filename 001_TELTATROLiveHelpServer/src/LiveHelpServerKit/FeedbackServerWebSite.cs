using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// The Pulse web site's files: the site (Resources/WebSite beside this library) and, in its bin, this library with
    /// the assemblies it needs.
    /// </summary>
    public static class FeedbackServerWebSite
    {
        /// <summary>Puts the web site into the folder; an existing web.config (the site's configuration) is kept.</summary>
        public static void CopyTo(string folder)
        {
            string library = Path.GetDirectoryName(FileOf(typeof(FeedbackServerWebSite).Assembly));
            string template = Path.Combine(library, "Resources", "WebSite");
            foreach (string file in Directory.GetFiles(template, "*", SearchOption.AllDirectories))
            {
                // The +1 skips the separator after the template path so that the relative part
                // joins onto folder. For example, template\App_Code\x.cs becomes
                // folder\App_Code\x.cs.
                string target = Path.Combine(folder, file.Substring(template.Length + 1));
                // An existing web.config holds the site's own configuration and is never
                // overwritten. A missing one is copied from the template.
                if (Path.GetFileName(target) == "web.config" && File.Exists(target))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }

            // the library and the assemblies it references from its own folder (not those of the framework)
            string bin = Path.Combine(folder, "bin");
            Directory.CreateDirectory(bin);
            // The set ignores case, so an assembly reached through several references is copied
            // and walked only once.
            var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<Assembly>();
            pending.Push(typeof(FeedbackServerWebSite).Assembly);
            while (pending.Count > 0)
            {
                Assembly assembly = pending.Pop();
                string file = FileOf(assembly);
                // This skips GAC and dynamic assemblies (null file) and anything loaded from a
                // folder other than this library's, such as framework assemblies.
                if (file == null || Path.GetDirectoryName(file) != library || !copied.Add(file))
                {
                    continue;
                }
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)), true);
                foreach (AssemblyName name in assembly.GetReferencedAssemblies())
                {
                    // A reference that cannot be found or loaded from its file is skipped. Other
                    // load exceptions propagate.
                    try
                    {
                        pending.Push(Assembly.Load(name));
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>The assembly's file where it was loaded from (not a shadow copy).</summary>
        private static string FileOf(Assembly assembly)
        {
            // CodeBase gives the location the assembly was loaded from, while Location can point
            // at an ASP.NET shadow copy. GAC and dynamic assemblies have no such file, so they
            // give null.
            return assembly.GlobalAssemblyCache || assembly.IsDynamic ? null : new Uri(assembly.CodeBase).LocalPath;
        }
    }
}
