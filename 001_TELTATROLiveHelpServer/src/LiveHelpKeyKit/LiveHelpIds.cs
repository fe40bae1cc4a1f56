using System;
using System.Text;

namespace TELTATRO.LiveHelpKeyKit
{
    /// <summary>
    /// The ids that help systems send: a topic id ("tid") holds the help system's LiveHelp key, the output version,
    /// the topic path and its title; an output id ("pid") holds the key. Both start with the key, so the output
    /// decoder also reads the key of a topic id.
    /// </summary>
    internal static class LiveHelpIdCodec
    {
        internal static string Encode(params string[] fields)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", fields)));
        }

        internal static string[] Decode(string id, int count)
        {
            string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(id)).Split(new[] { '\n' }, count);
            Array.Resize(ref fields, count);
            return fields;
        }
    }

    public class LiveHelpTopicEncryptedId
    {
        public LiveHelpTopicEncryptedId(string key, string version, string topic, string title)
        {
            Encoded = LiveHelpIdCodec.Encode(key ?? string.Empty, version ?? string.Empty, topic ?? string.Empty, title ?? string.Empty);
        }

        public string Encoded { get; private set; }
    }

    public class LiveHelpTopicDecryptedId
    {
        public LiveHelpTopicDecryptedId(string tid)
        {
            string[] fields = LiveHelpIdCodec.Decode(tid, 4);
            Key = fields[0];
            Version = fields[1];
            Topic = fields[2];
            Title = fields[3];
        }

        public string Key { get; private set; }

        public string Version { get; private set; }

        public string Topic { get; private set; }

        public string Title { get; private set; }
    }

    public class LiveHelpOutputDecryptedId
    {
        public LiveHelpOutputDecryptedId(string pid)
        {
            Key = LiveHelpIdCodec.Decode(pid, 2)[0];
        }

        public string Key { get; private set; }
    }
}

namespace TELTATRO.LiveHelpKeyGeneratorKit
{
    public static class LiveHelpKeyGenerator
    {
        /// <summary>A new LiveHelp key for a help system: five groups of five characters.</summary>
        public static string GenerateKey()
        {
            string s = Guid.NewGuid().ToString("N").ToUpperInvariant().Substring(0, 25);
            return string.Join("-", s.Substring(0, 5), s.Substring(5, 5), s.Substring(10, 5), s.Substring(15, 5), s.Substring(20, 5));
        }
    }
}
