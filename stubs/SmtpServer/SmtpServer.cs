// Stand-in for the SMTP server that cannot be had here: a small working SMTP server on a loopback port that
// writes each message it receives, as one .eml file, into a folder.
// It accepts what System.Net.Mail.SmtpClient sends: EHLO/HELO, AUTH LOGIN/PLAIN (any credentials), MAIL FROM,
// RCPT TO, DATA, RSET, NOOP, QUIT. STARTTLS is not offered. Bytes are kept as they came (Latin-1 maps them 1:1).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TELTATRO.Stubs
{
    public class SmtpServer : IDisposable
    {
        private static readonly Encoding smRaw = Encoding.GetEncoding(28591);
        private static int smCounter;
        private readonly int mRequestedPort;
        private readonly string mFolder;
        private readonly List<TcpClient> mClients = new List<TcpClient>();
        private TcpListener mListener;
        private volatile bool mStopped;

        public SmtpServer(int port, string folder)
        {
            mRequestedPort = port;
            mFolder = Path.GetFullPath(folder);
        }

        public int Port { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(mFolder);
            mListener = new TcpListener(IPAddress.Loopback, mRequestedPort);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true, Name = "SmtpServer accept" }.Start();
        }

        public void Dispose()
        {
            mStopped = true;
            if (mListener != null)
            {
                mListener.Stop();
            }
            lock (mClients)
            {
                foreach (var c in mClients)
                {
                    c.Close();
                }
                mClients.Clear();
            }
        }

        private void AcceptLoop()
        {
            while (!mStopped)
            {
                TcpClient client;
                try
                {
                    client = mListener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (mStopped)
                    {
                        return;
                    }
                    continue;
                }
                lock (mClients)
                {
                    mClients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "SmtpServer session" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, smRaw, false);
                    var writer = new StreamWriter(stream, smRaw) { NewLine = "\r\n", AutoFlush = true };
                    Session(reader, writer);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (mClients)
                {
                    mClients.Remove(client);
                }
            }
        }

        private void Session(StreamReader reader, StreamWriter writer)
        {
            string from = null;
            var to = new List<string>();
            writer.WriteLine("220 localhost stand-in SMTP server ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                string verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                string arg = space < 0 ? "" : line.Substring(space + 1).Trim();
                switch (verb)
                {
                    case "EHLO":
                        writer.WriteLine("250-localhost");
                        writer.WriteLine("250-AUTH LOGIN PLAIN");
                        writer.WriteLine("250 8BITMIME");
                        break;
                    case "HELO":
                        writer.WriteLine("250 localhost");
                        break;
                    case "AUTH":
                        Auth(arg, reader, writer);
                        break;
                    case "MAIL":
                        if (!arg.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("501 Syntax: MAIL FROM:<address>");
                            break;
                        }
                        from = Address(arg.Substring(5));
                        to.Clear();
                        writer.WriteLine("250 OK");
                        break;
                    case "RCPT":
                        if (from == null)
                        {
                            writer.WriteLine("503 MAIL FROM first");
                            break;
                        }
                        if (!arg.StartsWith("TO:", StringComparison.OrdinalIgnoreCase))
                        {
                            writer.WriteLine("501 Syntax: RCPT TO:<address>");
                            break;
                        }
                        // Every recipient is accepted as written, with no check that the mailbox
                        // exists or may be relayed to, so this server never refuses a recipient.
                        to.Add(Address(arg.Substring(3)));
                        writer.WriteLine("250 OK");
                        break;
                    case "DATA":
                        if (to.Count == 0)
                        {
                            writer.WriteLine("503 RCPT TO first");
                            break;
                        }
                        writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                        // The saved file begins with an X-Envelope-To line, a header this stub
                        // adds itself, naming the RCPT TO addresses; the sender given with MAIL
                        // FROM is not written into the file, and the text that follows has leading
                        // dot-stuffing undone.
                        var message = new StringBuilder("X-Envelope-To: " + string.Join(", ", to) + "\r\n");
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            message.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                        }
                        if (line == null)
                        {
                            return;
                        }
                        string name = Save(message.ToString());
                        from = null;
                        to.Clear();
                        writer.WriteLine("250 OK queued as " + name);
                        break;
                    case "RSET":
                        from = null;
                        to.Clear();
                        writer.WriteLine("250 OK");
                        break;
                    case "NOOP":
                        writer.WriteLine("250 OK");
                        break;
                    case "QUIT":
                        writer.WriteLine("221 Bye");
                        return;
                    default:
                        // STARTTLS and every other verb not listed above, such as VRFY or EXPN,
                        // get 502 here.
                        writer.WriteLine("502 Command not implemented");
                        break;
                }
            }
        }

        // Any credentials are accepted: SmtpClient may send DefaultNetworkCredentials.
        private static void Auth(string arg, StreamReader reader, StreamWriter writer)
        {
            string[] parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string mechanism = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            int prompts = mechanism == "PLAIN" ? 1 : mechanism == "LOGIN" ? 2 : -1;
            if (prompts < 0)
            {
                writer.WriteLine("504 Unrecognized authentication type");
                return;
            }
            if (parts.Length > 1)
            {
                prompts--;                                         // initial response given with the command
            }
            string[] questions = { "VXNlcm5hbWU6", "UGFzc3dvcmQ6" }; // "Username:", "Password:"
            for (int i = 2 - prompts; prompts > 0; prompts--, i++)
            {
                writer.WriteLine("334 " + (mechanism == "PLAIN" ? "" : questions[i]));
                string answer = reader.ReadLine();
                if (answer == null)
                {
                    throw new IOException("connection closed");
                }
                if (answer == "*")
                {
                    writer.WriteLine("501 Authentication cancelled");
                    return;
                }
            }
            writer.WriteLine("235 Authentication successful");
        }

        private static string Address(string text)
        {
            text = text.Trim();
            int open = text.IndexOf('<');
            int close = text.IndexOf('>');
            if (open >= 0 && close > open)
            {
                return text.Substring(open + 1, close - open - 1);
            }
            int space = text.IndexOf(' ');
            return space < 0 ? text : text.Substring(0, space);
        }

        // Names sort by arrival: UTC timestamp, then a counter. Written under a temporary name, then renamed.
        private string Save(string message)
        {
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Interlocked.Increment(ref smCounter).ToString("D6") + ".eml";
            string path = Path.Combine(mFolder, name);
            File.WriteAllText(path + ".tmp", message, smRaw);
            File.Move(path + ".tmp", path);
            return name;
        }

        public static int Main(string[] args)
        {
            int port = 2525;
            string folder = "mail";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                {
                    port = int.Parse(args[++i]);
                }
                else if (args[i] == "--folder" && i + 1 < args.Length)
                {
                    folder = args[++i];
                }
                else
                {
                    Console.Error.WriteLine("usage: SmtpServer.exe [--port N] [--folder PATH]");
                    return 2;
                }
            }
            var server = new SmtpServer(port, folder);
            server.Start();
            Console.WriteLine("SmtpServer listening on 127.0.0.1:" + server.Port + ", writing messages to " + server.mFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
