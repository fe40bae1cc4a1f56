/*
 * Starts the admin editor with AdminProgram.StartOnSite on the shared fixture's site. The tests
 * check what the editor shows and writes: the site settings, the groups and users read from
 * PulseDatabase, the maintenance page, saving to web.config, and the trial status. The constructor
 * makes UserAlert answer every prompt with true, so no dialog blocks a run. Each test stores its
 * editor in mEditor so that Dispose can close it. Controls are found by name with a deep
 * Controls.Find, or by type through a recursive walk of the control tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using App.FeedbackServerApp;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The admin program, started as its Windows Forms host starts it, on the configured site of PulseServerFixture
    /// (the web.config named by the registry value PulseServerWebSite, both databases on the local MariaDB).
    /// </summary>
    [Collection("PulseServer")]
    public class EditorTests : IDisposable
    {
        private const string Server = PulseServerFixture.Server;
        private static readonly string Site = PulseServerFixture.Site;
        private readonly PulseServerFixture mServer;
        /// <summary>
        /// Assigned at the start of each test; Dispose calls Dispose on it with no null check.
        /// </summary>
        private FeedbackServerMdiEditor mEditor;

        public EditorTests(PulseServerFixture server)
        {
            mServer = server;
            // No person answers here: every alert is answered OK / Yes.
            UserAlert.Answer = message => true;
        }

        public void Dispose()
        {
            mEditor.Dispose();
            // Clearing the hook keeps the always-true answer from carrying over into later tests
            // of the collection.
            UserAlert.Answer = null;
        }

        [Fact]
        public void StartsAndShowsTheConfigurationOfTheSite()
        {
            mEditor = AdminProgram.StartOnSite(mServer);

            Assert.Equal(Server, Find<TextBox>("sync_attribute_PulseServerSQLServer").Text);
            Assert.Equal(PulseServerFixture.FeedbackDatabase, Find<TextBox>("sync_attribute_PulseServerDatabaseName").Text);
            Assert.Equal(PulseServerFixture.PulseDatabase, Find<TextBox>("sync_attribute_PulseDatabaseName").Text);
            Assert.Equal(Site, Find<TextBox>("sync_attribute_PulseServerWebSite").Text);
            Assert.Equal("http://localhost:8080/", Find<TextBox>("sync_attribute_PulseServerUrl").Text);

            // Users: the groups of the Pulse database (Anonymous hidden) and all their users, Pulse Admin among them.
            var groups = Find<ComboBox>("mGroupsList").Items.Cast<object>().Select(item => item.ToString()).ToList();
            // Assert.Equal compares sequences, so the order of the groups matters as well as their
            // names.
            Assert.Equal(new[] { "All", "Administrators", "All Users", "Customers", "Employees" }, groups);
            var users = Find<DataGridView>("mUsersList").Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value + " " + row.Cells[1].Value).ToList();
            Assert.Contains("Pulse Admin", users);
            // The expected count is taken from the database: distinct users who belong to a group,
            // whose account is not deleted, and whose first name is not Anonymous. The grid and
            // the count label must both match it.
            long count = Convert.ToInt64(PulseServerFixture.Execute(PulseServerFixture.PulseDatabase,
                "SELECT COUNT(DISTINCT U.Id) FROM [GroupMember] INNER JOIN [Account] A ON A.Id = GroupMember.AccountId INNER JOIN [User] U ON U.AccountId = A.Id WHERE A.Deleted = 0 AND U.FirstName <> 'Anonymous'"));
            Assert.Equal(count, users.Count);
            Assert.Equal("Count: " + count, Find<Label>("mUsersCount").Text);

            // Maintenance: the backup settings only for an Express edition (read from the server), the services always.
            bool express = SqlHelpers.IsSqlExpress(Server, PulseServerFixture.User, PulseServerFixture.Password);
            // The assertion compares the presence of groupBox1 with the IsSqlExpress result rather
            // than a fixed value, so it holds on either edition.
            Assert.Equal(express, Find<MaintenanceDialogPage>().Controls.Find("groupBox1", true).Length > 0);
            var services = Find<DataGridView>("mServices").Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value).ToList();
            Assert.Equal(new object[] { "TorbeTra Pulse Management Service", "RabbitMQ" }, services);
        }

        [Fact]
        public void FileSaveWritesTheConfigurationToTheWebConfig()
        {
            mEditor = AdminProgram.StartOnSite(mServer);
            var editor = Find<FeedbackServerEditor>();

            // What a page binding does with a changed sync_attribute_PulseServerBackupLocation control.
            editor.SetProperty(new PropertyPath("attribute", "PulseServerBackupLocation"), "/var/backups/pulse");
            var file = (ToolStripMenuItem)mEditor.MainMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == "&File");
            file.DropDownItems.Cast<ToolStripItem>().First(item => item.Text == "&Save").PerformClick();

            var webConfig = new XmlDocument();
            webConfig.Load(Path.Combine(Site, "web.config"));
            // Checks both the changed key and an unchanged one, so the save must keep the existing
            // settings as well as write the new value.
            Assert.Equal("/var/backups/pulse", webConfig.SelectSingleNode("//appSettings/add[@key='PulseServerBackupLocation']/@value").Value);
            Assert.Equal(PulseServerFixture.PulseDatabase, webConfig.SelectSingleNode("//appSettings/add[@key='PulseDatabaseName']/@value").Value);
        }

        [Fact]
        public void TheTrialIsReportedAsRunning()
        {
            mEditor = AdminProgram.StartOnSite(mServer);

            var license = TELTATRO.AppKit.Application.Shared.LicenseController;
            Assert.False(license.IsTrialExpired());
            // The range only requires a running trial. The status text is built from the same
            // TrialDaysLeft value, so the check does not depend on the day the test runs.
            Assert.InRange(license.TrialDaysLeft, 1, 30);
            var status = mEditor.Controls.OfType<StatusStrip>().Single().Items[0].Text;
            Assert.Equal(string.Format("Trial: {0} days left", license.TrialDaysLeft), status);
        }

        /// <summary>
        /// Searches every descendant of the editor by Name; First throws if no control of type T
        /// matches.
        /// </summary>
        private T Find<T>(string name) where T : Control
        {
            return mEditor.Controls.Find(name, true).OfType<T>().First();
        }

        private T Find<T>() where T : Control
        {
            return AllControls(mEditor).OfType<T>().First();
        }

        /// <summary>
        /// Yields each control before its children, depth first, so Find&lt;T&gt;() returns the
        /// first match in that order.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c))
                {
                    yield return child;
                }
            }
        }
    }
}
