/*
 * Builds one configured server shared by every test class in the PulseServer collection. The
 * constructor drops and reinstalls both databases, copies a fresh site folder and saves its
 * web.config. It then starts an SMTP server and points the server's SMTP settings at it. Tests
 * create controllers with CreateController, read received mail with Mails, and insert set-up rows
 * with Execute. Dispose stops the SMTP server; the databases and folders stay in place until the
 * next run's constructor clears them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using B3.InstallFeedbackServerKit;
using B3.LiveHelpInstallerKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;
using TELTATRO.Stubs;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// A configured Pulse server on the local MariaDB: both databases made by the installer classes, the site's
    /// web.config named by the registry value PulseServerWebSite, and the Pulse SMTP settings pointing at the SMTP
    /// stand-in, whose messages land in MailFolder.
    /// </summary>
    public class PulseServerFixture : IDisposable
    {
        public const string Server = "localhost";
        public const string User = "pulse";
        public const string Password = "pulse";
        public const string FeedbackDatabase = "TorbeTraPulseTests";
        public const string PulseDatabase = "PulseTests";
        public static readonly string Site = Path.Combine(Path.GetTempPath(), "PulseTestsSite");
        public static readonly string MailFolder = Path.Combine(Path.GetTempPath(), "PulseTestsMail");

        private readonly SmtpServer mSmtp;

        public PulseServerFixture()
        {
            // Dropping first makes every run start from freshly installed databases, whatever an
            // earlier run left.
            SqlHelpers.DropDatabase(Server, FeedbackDatabase, User, Password);
            SqlHelpers.DropDatabase(Server, PulseDatabase, User, Password);
            new DatabaseCreator { ServerName = Server, DatabaseName = FeedbackDatabase, Username = User, Password = Password }.Install();
            new PulseDatabaseCreator { ServerName = Server, DatabaseName = PulseDatabase, SqlUsername = User, SqlPassword = Password }.Install();

            // The old site is deleted so the copy does not mix with files from a previous run.
            if (Directory.Exists(Site))
            {
                Directory.Delete(Site, true);
            }
            FeedbackServerWebSite.CopyTo(Site);
            // SecretKey is the value PerformTest accepts; PulseServer is the URL the admin program
            // shows.
            var configuration = new FeedbackServerWebSiteConfiguration(Site, "/")
            {
                SQLServer = Server,
                SQLUsername = User,
                SQLPassword = Password,
                DatabaseName = FeedbackDatabase,
                PulseDatabaseName = PulseDatabase,
                PulseServer = "http://localhost:8080/",
                SecretKey = "secret",
            };
            configuration.Save();

            if (Directory.Exists(MailFolder))
            {
                Directory.Delete(MailFolder, true);
            }
            // Port 0 lets the system pick a free port. mSmtp.Port reads back the port actually
            // used, which is then saved as the SMTP port setting.
            mSmtp = new SmtpServer(0, MailFolder);
            mSmtp.Start();
            var pulseDB = new PulseDatabaseController(Server, FeedbackDatabase, PulseDatabase, User, Password);
            pulseDB.UpdatePulseSetting(PulseGuids.smPulseSmtpServer, "127.0.0.1");
            pulseDB.UpdatePulseSetting(PulseGuids.smPulseSmtpPort, mSmtp.Port.ToString());
        }

        /// <summary>The controller as the web site makes it at its start, with the URL its e-mail links start with.</summary>
        public LiveHelpServerController CreateController()
        {
            // Points the registry value at the site, then clears and re-initialises the shared
            // database controller so it uses these databases.
            Registry.TorbeTraSharedLocalMachine.SetString("PulseServerWebSite", Site);
            PulseDatabaseController.ClearShared();
            PulseDatabaseController.InitShared(Server, FeedbackDatabase, PulseDatabase, User, Password);
            return new LiveHelpServerController(Site, Server, FeedbackDatabase, User, Password, new Url("http://localhost:8080/Feedback/"));
        }

        /// <summary>The messages received since the given count, oldest first: headers, then the decoded body.</summary>
        public List<string> Mails(int skip = 0)
        {
            // Files are sorted by name and the first skip files are dropped, so a count taken
            // before an action selects the mails sent after it.
            return Directory.GetFiles(MailFolder, "*.eml").OrderBy(f => f).Skip(skip).Select(File.ReadAllText).Select(Decode).ToList();
        }

        private static string Decode(string message)
        {
            // Splits the message at the first blank line. A base64 body is decoded as UTF-8 so
            // tests can search its text; other messages are returned unchanged. Without a blank
            // line split is -1 and Substring throws.
            int split = message.IndexOf("\r\n\r\n");
            string headers = message.Substring(0, split);
            string body = message.Substring(split + 4);
            return headers.Contains("Content-Transfer-Encoding: base64")
                ? headers + "\r\n\r\n" + Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim()))
                : message;
        }

        /// <summary>Runs one statement on a database (set-up that a job behind the key check would have done).</summary>
        public static object Execute(string database, string sql, params object[] values)
        {
            using (var wrapper = new DatabaseWrapper(Server, database, User, Password))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    command.CommandText = sql;
                    // Values bind to @p0, @p1 and so on in order. ExecuteScalar returns the first
                    // column of the first row, or null for statements such as UPDATE that return
                    // no rows.
                    for (int i = 0; i < values.Length; i++)
                    {
                        wrapper.AddWithValue(command, "@p" + i, values[i]);
                    }
                    return command.ExecuteScalar();
                }
            }
        }

        public void Dispose()
        {
            mSmtp.Dispose();
        }
    }

    /// <summary>
    /// Ties the PulseServer name to the fixture, so xUnit creates one fixture for all classes
    /// marked with it and does not run those classes in parallel.
    /// </summary>
    [CollectionDefinition("PulseServer")]
    public class PulseServerCollection : ICollectionFixture<PulseServerFixture>
    {
    }
}
