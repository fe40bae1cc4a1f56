// Stand-in for the maker's general framework TELTATRO.CoreKit (outside code that cannot be had):
// only the members the project calls, doing the work their callers expect.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.CoreKit
{
    /// <summary>Base class of the framework's controllers; carries the execution context used for logging.</summary>
    public class Controller
    {
        private ExecContext mExecContext = new ExecContext();

        public Controller() { }

        public ExecContext ExecContext { get { return mExecContext; } set { mExecContext = value ?? new ExecContext(); } }
    }

    /// <summary>Execution context: logs lines and entries to named channels (written to the trace listeners).</summary>
    public class ExecContext
    {
        public void LogStandard(string message) { LogLine("Standard", message); }

        public void LogLine(string channel, string message) { Trace.WriteLine(message, channel); }

        public void Log(string channel, LogEntry entry) { LogLine(channel, entry.Subsystem + ": " + entry.Message); }
    }

    public class LogEntry
    {
        public LogEntry() { }

        public LogEntry(string subsystem, string message)
        {
            Subsystem = subsystem;
            Message = message;
        }

        public string Subsystem { get; set; }

        public string Message { get; set; }
    }

    public class LogEntryException : Exception
    {
        public LogEntryException(LogEntry entry) : base(entry.Message) { }
    }

    /// <summary>String tables. No translated tables ship, so every lookup gives the built-in text.</summary>
    public abstract class StringManager
    {
        public static string Get(Type owner, int id, string s) { return s; }

        public static string Get(StringList languages, Type owner, int id, string s) { return s; }

        public static string GetSL(Type owner, int id, string s) { return s; }
    }

    /// <summary>A list of strings that joins and splits on its delimiters.</summary>
    public class StringList : List<string>
    {
        public StringList() { Delimiters = new[] { ';' }; }

        public StringList(char delimiter) { Delimiters = new[] { delimiter }; }

        public StringList(string text, char delimiter) : this(delimiter)
        {
            if (!string.IsNullOrEmpty(text))
            {
                AddRange(text.Split(delimiter).Where(s => s.Length > 0));
            }
        }

        public StringList(IEnumerable<string> items) : base(items) { Delimiters = new[] { ';' }; }

        public char[] Delimiters { get; set; }

        public void AddUnique(string s)
        {
            if (!Contains(s))
            {
                Add(s);
            }
        }

        public override string ToString() { return string.Join(Delimiters[0].ToString(), this); }
    }

    public interface IUrl
    {
        string Scheme { get; }
        string Name { get; }
        string ToNoScheme();
        IUrl AddFile(string fileName);
        IUrl ToFolder();
        Url ToUrl();
        string ToFileSystemPath();
        bool DoesFileExist();
    }

    /// <summary>
    /// A URL or path: http(s) addresses, file paths, "resources:" (the Resources folder beside the program)
    /// and "common:" (the shared application data folder).
    /// </summary>
    public class Url : IUrl
    {
        private string mText;

        public Url() : this(string.Empty) { }

        public Url(string url) { mText = url ?? string.Empty; }

        public Url(string root, string relative)
        {
            if (IsWeb(root))
            {
                mText = root.TrimEnd('/') + "/" + relative.TrimStart('/');
            }
            else
            {
                mText = Path.Combine(new Url(root).ToFileSystemPath(), relative);
            }
        }

        public static IUrl StartupPath
        {
            get { return new Url(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)); }
        }

        /// <summary>Payload carried with the URL, e.g. an editor to open.</summary>
        public object Tag { get; set; }

        /// <summary>How the URL is to be opened, e.g. "helptopic".</summary>
        public string OpenAs { get; set; }

        public string Scheme
        {
            get
            {
                int i = mText.IndexOf(':');
                return i > 1 ? mText.Substring(0, i).ToLowerInvariant() : "file";
            }
        }

        public string Name
        {
            get { return Path.GetFileName(mText.TrimEnd('/', '\\')); }
        }

        public void AppendFolder(string folder)
        {
            mText = IsWeb(mText) ? mText.TrimEnd('/') + "/" + folder + "/" : Path.Combine(ToFileSystemPath(), folder);
        }

        public string ToNoScheme()
        {
            int i = mText.IndexOf(':');
            return i > 1 ? mText.Substring(i + 1) : mText;
        }

        public IUrl AddFile(string fileName)
        {
            if (IsWeb(mText))
            {
                return new Url(mText.TrimEnd('/') + "/" + fileName);
            }
            return new Url(Path.Combine(ToFileSystemPath(), fileName));
        }

        public IUrl ToFolder()
        {
            if (IsWeb(mText))
            {
                string text = mText.Split('?')[0];
                return new Url(text.Substring(0, text.LastIndexOf('/') + 1));
            }
            return new Url(Path.GetDirectoryName(ToFileSystemPath()));
        }

        public Url ToUrl() { return this; }

        public string ToFileSystemPath()
        {
            switch (Scheme)
            {
                case "resources":
                    return Path.Combine(ResourcesFolder, ToNoScheme().Replace('/', Path.DirectorySeparatorChar));
                case "common":
                    return Path.Combine(CommonFolder, ToNoScheme().Replace('/', Path.DirectorySeparatorChar));
                case "file":
                    return mText.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(mText).LocalPath : mText;
                default:
                    return mText;
            }
        }

        public bool DoesFileExist() { return File.Exists(ToFileSystemPath()); }

        public override string ToString() { return mText; }

        private static bool IsWeb(string text)
        {
            return text.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || text.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
        }

        private static string ResourcesFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory, "Resources"); }
        }

        private static string CommonFolder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorbeTra Software");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }

    public static class Value
    {
        public static DateTime GetDateTimeValue(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        public static bool GetBooleanValue(string s, bool defaultValue)
        {
            bool b;
            return bool.TryParse(s, out b) ? b : defaultValue;
        }

        public static int GetIntValue(string s, int defaultValue)
        {
            int i;
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : defaultValue;
        }
    }

    public static class StringHelpers
    {
        public static string EscapeDataString(string s) { return Uri.EscapeDataString(s ?? string.Empty); }
    }

    public static class GlobalVariables
    {
        public static bool DisableDebugUI { get; set; }

        public static bool IsTorbeTraMode { get; set; }

        public static string ProgramVersion { get; set; }

        public static string ProgramTitle { get; set; }

        public static DateTime ApplicationReleaseDate { get; set; }

        public static ReleaseStatus ReleaseStatus { get; set; }

        /// <summary>True when the process runs with administrator (root) rights.</summary>
        public static bool IsRunningAsAdministrator
        {
            get { return Environment.UserName == "root"; }
        }
    }

    public enum Brand { Torbetra, TorbeTraPulse, CoreErpWebDesk }

    public enum BrandVersion { B3_2010, Koa, Skagit50 }

    public static class Branding
    {
        public static Brand Name { get; set; }

        public static BrandVersion Version { get; set; }
    }

    public enum ReleaseStatus
    {
        Alpha,
        Beta,
        EarlyExperience,
        GM,
        GoldMaster = GM,
        Release = GM,
    }

    /// <summary>The vendor's registry keys, over Microsoft.Win32.Registry.</summary>
    public static class Registry
    {
        private const string SharedKey = @"SOFTWARE\TorbeTra";

        public static RegistryKeyWrapper TorbeTraSharedLocalMachine
        {
            get { return new RegistryKeyWrapper(Microsoft.Win32.Registry.LocalMachine, SharedKey); }
        }

        public static RegistryKeyWrapper MadCapSharedLocalMachine { get { return TorbeTraSharedLocalMachine; } }
    }

    public class RegistryKeyWrapper
    {
        private readonly Microsoft.Win32.RegistryKey mHive;
        private readonly string mPath;

        public RegistryKeyWrapper(Microsoft.Win32.RegistryKey hive, string path)
        {
            mHive = hive;
            mPath = path;
        }

        public string GetString(string name, string defaultValue)
        {
            using (var key = mHive.OpenSubKey(mPath))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue) as string ?? defaultValue;
            }
        }

        public void SetString(string name, string value)
        {
            using (var key = mHive.CreateSubKey(mPath))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }
    }

    /// <summary>Symmetric encryption of configuration values with a pass-phrase.</summary>
    public static class StringCipher
    {
        private static readonly byte[] smSalt = Encoding.UTF8.GetBytes("TELTATRO.StringCipher");

        public static string Encrypt(string plain, string key)
        {
            using (var aes = Create(key))
            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string Decrypt(string cipher, string key)
        {
            using (var aes = Create(key))
            using (var decryptor = aes.CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(cipher);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes Create(string key)
        {
            var derive = new Rfc2898DeriveBytes(key, smSalt, 1000);
            var aes = Aes.Create();
            aes.Key = derive.GetBytes(32);
            aes.IV = derive.GetBytes(16);
            return aes;
        }
    }

    public static class HashAlgorithmWrapper
    {
        public static string ComputeHash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }
    }
}

namespace TELTATRO.CoreKit
{
    /// <summary>The path of a bound property, e.g. ["attribute", "PulseServerSQLServer"].</summary>
    public class PropertyPath
    {
        private readonly string[] mParts;

        public PropertyPath(params string[] parts) { mParts = parts; }

        public string this[int index] { get { return index < mParts.Length ? mParts[index] : null; } }

        public override string ToString() { return string.Join("/", mParts); }
    }
}
