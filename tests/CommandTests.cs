/*
 * Drives the admin program end to end against the shared fixture server. Each test starts the
 * editor through AdminProgram, then invokes a command or clicks a button; dialogs that command
 * opens are handled by timer callbacks registered beforehand with WhenShown, which also fire
 * inside a modal loop. Every UserAlert message is recorded in mAlerts and answered with true.
 * Assertions then check the registry, the site's web.config, the databases and the editor's
 * controls. Dispose closes the editor and removes the alert hook after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using App.FeedbackServer;
using App.FeedbackServerApp;
using B3.InstallFeedbackServerKit;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;
using Xunit;
using static BackEnd.Tests.AdminProgram;
using static BackEnd.Tests.PulseServerFixture;

namespace BackEnd.Tests
{
    /// <summary>The admin program's commands, run from its start as a person runs them; dialogs are filled in by timers.</summary>
    [Collection("PulseServer")]
    public class CommandTests : IDisposable
    {
        private readonly PulseServerFixture mServer;
        /// <summary>
        /// Holds the alert messages in the order they were raised; tests assert on their count,
        /// their positions and the last one.
        /// </summary>
        private readonly List<string> mAlerts = new List<string>();
        /// <summary>
        /// Set by each test once the program is started, so Dispose can close it; it stays null if
        /// a test fails before starting the program.
        /// </summary>
        private FeedbackServerMdiEditor mEditor;

        public CommandTests(PulseServerFixture server)
        {
            mServer = server;
            // Each message passed to UserAlert.Answer is recorded and answered with true, so every
            // confirmation the commands ask for is accepted without a person.
            UserAlert.Answer = message => { mAlerts.Add(message); return true; };
        }

        public void Dispose()
        {
            mEditor?.Dispose();
            // Removes the recording hook set in the constructor so it does not outlive this test
            // instance.
            UserAlert.Answer = null;
        }

        [Fact]
        public void ConfigurePulseSetsUpAFreshMachine()
        {
            string site = Path.Combine(Path.GetTempPath(), "PulseConfigureSite");
            // Clears the stored site folder, so the later check that it equals site shows the
            // setup wizard wrote it.
            Registry.TorbeTraSharedLocalMachine.SetString("PulseServerWebSite", null);
            // Both databases are dropped so setup has to create them; the credential and key
            // checks below then read from the newly created TorbeTraPulse.
            SqlHelpers.DropDatabase(Server, "TorbeTraPulseFeedback", User, Password);
            SqlHelpers.DropDatabase(Server, "TorbeTraPulse", User, Password);
            if (Directory.Exists(site))
            {
                Directory.Delete(site, true);
            }
            string found = null;
            // Handlers are registered before Start because both dialogs appear during launch; each
            // one acts on the first visible dialog of its type and then stops its timer.
            WhenShown<CheckInstalledComponentsDialog>(dialog =>
            {
                // Takes the second column of the first row of the components list; the test
                // expects it to read "Installed".
                found = ((ListView)dialog.Controls["mComponents"]).Items[0].SubItems[1].Text;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            WhenShown<FeedbackServerSetupWizardDialog>(wizard =>
            {
                wizard.Controls["mWebSite"].Text = site;
                wizard.Controls["mPulseServer"].Text = "http://localhost:8080/";
                wizard.Controls["mSqlServer"].Text = Server;
                wizard.Controls["mSqlUsername"].Text = User;
                wizard.Controls["mSqlPassword"].Text = Password;
                ((Button)wizard.AcceptButton).PerformClick();
            });

            // Start waits at most 60 seconds for the database name field; if it never appears, the
            // assertions below fail instead of the wait hanging.
            mEditor = AdminProgram.Start(editor => editor.Controls.Find("sync_attribute_PulseServerDatabaseName", true).Length > 0);

            Assert.Equal("Installed", found);
            Assert.Equal(site, Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", null));
            var configuration = new FeedbackServerWebSiteConfiguration(site, "/");
            Assert.Equal("TorbeTraPulseFeedback", configuration.DatabaseName);
            Assert.False(string.IsNullOrEmpty(configuration.SecretKey));
            Assert.Equal("TorbeTraPulseFeedback", mEditor.Controls.Find("sync_attribute_PulseServerDatabaseName", true)[0].Text);
            var pulseDB = new PulseDatabaseController(Server, "TorbeTraPulse", User, Password);
            // A non-empty Guid means the PulseAdmin login with the default password pass@word1 was
            // accepted.
            Assert.NotEqual(Guid.Empty, pulseDB.GetLoginAccountCredentials("PulseAdmin", "pass@word1"));
            var authentication = new RSACryptoServiceProvider();
            // The private key is stored as a Base64 CSP blob; importing it and checking KeySize
            // confirms setup generated a 2048-bit key.
            authentication.ImportCspBlob(Convert.FromBase64String(pulseDB.GetPulseSetting(PulseGuids.smPulseAuthenticationPrivateKey).Setting));
            Assert.Equal(2048, authentication.KeySize);
        }

        [Fact]
        public void SetAdminPasswordChecksAndChangesThePassword()
        {
            mEditor = AdminProgram.StartOnSite(mServer);
            // This controller is opened on the feedback and Pulse databases of the fixture site
            // that StartOnSite configured.
            var pulseDB = new PulseDatabaseController(Server, FeedbackDatabase, PulseDatabase, User, Password);
            try
            {
                // Three refused passwords: empty, too short, and the default one. The handler
                // closes the dialog itself, so the command returns even if a refusal leaves the
                // dialog open.
                foreach (string refused in new[] { "", "short", "pass@word1" })
                {
                    WhenShown<SetPulseAdminPasswordDialog>(dialog =>
                    {
                        dialog.Controls.Find("mAdminPassword", true)[0].Text = refused;
                        ((Button)dialog.AcceptButton).PerformClick();
                        dialog.Close();
                    });
                    CommandRouter.TryInvoke(mEditor, mEditor, new FileSetAdminPasswordCommand());
                }
                // One alert per refused password. The alert for the empty password is not checked;
                // the second and third must be the length and default-password messages.
                Assert.Equal(3, mAlerts.Count);
                Assert.Equal("The password needs to be 6 characters or more in length.", mAlerts[1]);
                Assert.StartsWith("You have entered the default password", mAlerts[2]);

                // No Close call here, because an accepted password is expected to end the dialog
                // and the command.
                WhenShown<SetPulseAdminPasswordDialog>(dialog =>
                {
                    dialog.Controls.Find("mAdminPassword", true)[0].Text = "N3w-Passw0rd";
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                CommandRouter.TryInvoke(mEditor, mEditor, new FileSetAdminPasswordCommand());
                Assert.Equal("PulseAdmin password updated.", mAlerts.Last());
                Assert.NotEqual(Guid.Empty, pulseDB.GetLoginAccountCredentials("PulseAdmin", "N3w-Passw0rd"));
                // The old password must no longer log in once the new one is stored.
                Assert.Equal(Guid.Empty, pulseDB.GetLoginAccountCredentials("PulseAdmin", "pass@word1"));
            }
            finally
            {
                // Restores the default password, hashed as the database stores it, so later tests
                // on the shared database start from the same login whatever this test's outcome.
                pulseDB.UpdateLoginPassword("PulseAdmin", PasswordUtility.OneWayEncrypt("pass@word1"));
            }
        }

        [Fact]
        public void ImportFeedbackDataBringsAnOlderDatabaseIntoPulse()
        {
            const string old = "TorbeTraFeedbackServerOld";
            SqlHelpers.DropDatabase(Server, old, User, Password);
            // The old database is rebuilt with DatabaseCreator's schema, so the import reads
            // tables in that older layout.
            new DatabaseCreator { ServerName = Server, DatabaseName = old, Username = User, Password = Password }.Install();
            foreach (string name in new[] { "Old Guide", "Old Manual" })
            {
                // Keys are the names with spaces turned into hyphens, e.g. "Old Guide" gives
                // "Old-Guide", which the help-system assertion below expects.
                Execute(old, "INSERT INTO ProjectSetup (LiveHelpKey, HelpSystemName) VALUES (@p0, @p1)", name.Replace(' ', '-'), name);
                Execute(old, "INSERT INTO Topic (ProjectSetupID, TopicPath, TopicTitle) SELECT ID, 'Content/Start.htm', 'Start' FROM ProjectSetup WHERE LiveHelpKey = @p0", name.Replace(' ', '-'));
            }
            Guid user = Guid.NewGuid();
            Execute(old, "INSERT INTO UserProfile (Guid, Status, Username, EmailAddress) VALUES (@p0, 0, 'Ben', 'ben@example.test')", user);
            // Ben has Status 0. His comment is attached to the highest topic ID, which is the last
            // topic inserted.
            Execute(old, "INSERT INTO Comment (CommentID, TopicID, UserGuid, Username, Subject, Comment, Timestamp, Status) SELECT @p0, MAX(ID), @p1, 'Ben', 'Hi', 'A comment', @p2, 2 FROM Topic", Guid.NewGuid(), user, DateTime.Now);
            Guid pending = Guid.NewGuid();
            // Dan has Status 1. His comment is still expected to reach Pulse, and the count for it
            // does not filter on Deleted.
            Execute(old, "INSERT INTO UserProfile (Guid, Status, Username, EmailAddress) VALUES (@p0, 1, 'Dan', 'dan@example.test')", pending);
            Execute(old, "INSERT INTO Comment (CommentID, TopicID, UserGuid, Username, Subject, Comment, Timestamp, Status) SELECT @p0, MAX(ID), @p1, 'Dan', 'Hi', 'A pending user''s comment', @p2, 2 FROM Topic", Guid.NewGuid(), pending, DateTime.Now);

            mEditor = AdminProgram.StartOnSite(mServer);
            WhenShown<SelectServerDatabaseDialog>(dialog =>
            {
                // The dialog's fields are found by position: the first three text boxes are taken
                // as server, user name and password.
                TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = Server;
                boxes[1].Text = User;
                boxes[2].Text = Password;
                // Pressing "List databases" fills the list box; the old database is then selected
                // from it before the dialog is accepted.
                dialog.Controls.OfType<Button>().First(b => b.Text == "List databases").PerformClick();
                ListBox databases = dialog.Controls.OfType<ListBox>().Single();
                databases.SelectedItem = old;
                ((Button)dialog.AcceptButton).PerformClick();
            });
            CommandRouter.TryInvoke(mEditor, mEditor, new FileImportDataCommand());

            Assert.Equal("The database was imported successfully.", mAlerts.Last());
            // The imported help systems are listed by key, sorted so the comparison does not
            // depend on order.
            Assert.Equal(new[] { "Old-Guide", "Old-Manual" }, mServer.CreateController().GetHelpSystems().Keys.OrderBy(k => k));
            Assert.True(PulseDatabaseController.Shared.DoesSystemNameExist("Old Manual"));
            // Ben's comment must be imported exactly once and not marked deleted.
            Assert.Equal(1L, Convert.ToInt64(Execute(PulseDatabase, "SELECT COUNT(*) FROM Activity WHERE Text = 'A comment' AND Deleted = 0")));
            Assert.Equal(1L, Convert.ToInt64(Execute(PulseDatabase, "SELECT COUNT(*) FROM Activity WHERE Text = 'A pending user''s comment'")));
        }

        [Fact]
        public void BasicPageSqlTestReportsTheConnection()
        {
            mEditor = AdminProgram.StartOnSite(mServer);
            Control server = mEditor.Controls.Find("sync_attribute_PulseServerSQLServer", true)[0];
            var test = (Button)mEditor.Controls.Find("mSQLTest", true)[0];
            // The first click tests the site's configured SQL server. The expected first message
            // names localhost, so that setting must be localhost.
            test.PerformClick();
            // Only the field text is changed, so the second test uses the edited value, and its
            // failure produces the second alert.
            server.Text = "no-such-server";
            test.PerformClick();
            Assert.Equal(new[] { "Connection to localhost succeeded.", "Connection to no-such-server failed." }, mAlerts);
        }

        [Fact]
        public void UninstallDropsTheConfigurationAndKeepsTheData()
        {
            mEditor = AdminProgram.StartOnSite(mServer);
            // After uninstalling, the editor has no configuration and its configuration field is
            // gone, but both databases must still exist.
            CommandRouter.TryInvoke(mEditor, mEditor, new FileUninstallFeedbackServerCommand());
            Assert.Null(mEditor.Configuration);
            Assert.Empty(mEditor.Controls.Find("sync_attribute_PulseServerDatabaseName", true));
            Assert.True(SqlHelpers.DatabaseExists(Server, FeedbackDatabase, User, Password));
            Assert.True(SqlHelpers.DatabaseExists(Server, PulseDatabase, User, Password));
        }
    }
}
