/*
 * Collects the web site folder, the Pulse server URL and the SQL login in five text boxes, which
 * OnDialogInit fills from the registry, the *Old properties and an earlier configuration. Pressing
 * Finish runs OnValidateInput, which checks the required fields and then performs the whole setup
 * during validation. That setup creates each database only if it is absent, copies the web site,
 * saves its configuration and records the folder in the registry. Any exception is reported and
 * keeps the dialog open so the user can correct the values and try again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using B3.LiveHelpInstallerKit;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;

namespace B3.InstallFeedbackServerKit
{
    /// <summary>
    /// Sets up a Pulse server: asks for the web site folder, the Pulse server URL and the SQL server with its login,
    /// creates the Feedback and Pulse databases (an existing one is kept), writes the site's configuration and the
    /// registry value PulseServerWebSite.
    /// </summary>
    public class FeedbackServerSetupWizardDialog : Dialog
    {
        private readonly TextBox mWebSite = new TextBox { Name = "mWebSite" };
        private readonly TextBox mPulseServer = new TextBox { Name = "mPulseServer" };
        private readonly TextBox mSqlServer = new TextBox { Name = "mSqlServer" };
        private readonly TextBox mSqlUsername = new TextBox { Name = "mSqlUsername" };
        private readonly TextBox mSqlPassword = new TextBox { Name = "mSqlPassword", UseSystemPasswordChar = true };

        public FeedbackServerSetupWizardDialog()
        {
            Text = "Pulse Server Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(484, 200);
            // Rows are placed 28 pixels apart starting at y = 12; AddField adds each label and box
            // to Controls.
            AddField("Web site folder:", mWebSite, 12);
            AddField("Pulse server URL:", mPulseServer, 40);
            AddField("SQL server:", mSqlServer, 68);
            AddField("SQL username:", mSqlUsername, 96);
            AddField("SQL password:", mSqlPassword, 124);
            Button finish = new Button { Name = "mFinish", Location = new Point(316, 165), Text = "Finish", DialogResult = DialogResult.OK };
            Button cancel = new Button { Location = new Point(397, 165), Text = "Cancel", DialogResult = DialogResult.Cancel };
            AcceptButton = finish;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { finish, cancel });
        }

        /// <summary>The configuration of an earlier installation, whose values are the defaults.</summary>
        public FeedbackServerWebSiteConfiguration OldFeedbackServerWebSiteConfiguration { get; set; }

        public string SqlServerOld { get; set; }

        public string DatabaseNameOld { get; set; }

        public string SqlUsernameOld { get; set; }

        public string SqlPasswordOld { get; set; }

        /// <summary>The configuration of the new installation; null until the setup has finished.</summary>
        public FeedbackServerWebSiteConfiguration FeedbackServerWebSiteConfiguration { get; private set; }

        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
            FeedbackServerWebSiteConfiguration old = OldFeedbackServerWebSiteConfiguration;
            mWebSite.Text = Registry.TorbeTraSharedLocalMachine.GetString("PulseServerWebSite", "/srv/pulse");
            mPulseServer.Text = old != null && old.PulseServer != null ? old.PulseServer : "http://localhost:8080/";
            // A SqlServerOld value wins over the old configuration, and localhost is used only
            // when both are absent; the username and password follow the same order but have no
            // default.
            mSqlServer.Text = SqlServerOld ?? (old != null ? old.SQLServer : "localhost");
            mSqlUsername.Text = SqlUsernameOld ?? (old != null ? old.SQLUsername : null);
            mSqlPassword.Text = SqlPasswordOld ?? (old != null ? old.SQLPassword : null);
        }

        protected override void OnValidateInput(CancelEventArgs e)
        {
            // Only these three fields are required, and the username and password may stay empty;
            // the first field that fails stops the rest from being checked.
            if (!ValidateNonEmpty(mWebSite, "web site folder") || !ValidateNonEmpty(mPulseServer, "Pulse server URL") || !ValidateNonEmpty(mSqlServer, "SQL server"))
            {
                e.Cancel = true;
                return;
            }
            try
            {
                // Setup runs inside validation so that a failure cancels the close; the property
                // is set only when Install returns.
                FeedbackServerWebSiteConfiguration = Install();
            }
            catch (Exception ex)
            {
                UA.ReportException("The Pulse server could not be set up: " + ex.Message);
                e.Cancel = true;
            }
        }

        private FeedbackServerWebSiteConfiguration Install()
        {
            string server = mSqlServer.Text.Trim();
            // A blank username becomes null, and the password is then passed as null as well; the
            // password itself is not trimmed.
            string username = mSqlUsername.Text.Trim().Length == 0 ? null : mSqlUsername.Text.Trim();
            string password = username == null ? null : mSqlPassword.Text;

            // The Feedback database name is the prefix plus "Feedback", giving
            // TorbeTraPulseFeedback, while the Pulse database below uses the bare prefix
            // TorbeTraPulse.
            DatabaseCreator feedback = new DatabaseCreator { ServerName = server, DatabaseName = DatabaseCreator.DatabaseNamePrefix + "Feedback", Username = username, Password = password };
            // An existing database is reused as it is: no script runs and its data is not touched.
            if (!SqlHelpers.DatabaseExists(server, feedback.DatabaseName, username, password))
            {
                feedback.Install();
            }
            PulseDatabaseCreator pulse = new PulseDatabaseCreator { ServerName = server, DatabaseName = DatabaseCreator.DatabaseNamePrefix, SqlUsername = username, SqlPassword = password };
            if (!SqlHelpers.DatabaseExists(server, pulse.DatabaseName, username, password))
            {
                pulse.Install();
            }

            string webSite = mWebSite.Text.Trim();
            // The site files are copied before the configuration is written into that folder.
            FeedbackServerWebSite.CopyTo(webSite);
            FeedbackServerWebSiteConfiguration configuration = new FeedbackServerWebSiteConfiguration(webSite, "/");
            configuration.SQLServer = server;
            configuration.SQLUsername = username;
            configuration.SQLPassword = password;
            configuration.DatabaseName = feedback.DatabaseName;
            configuration.PulseDatabaseName = pulse.DatabaseName;
            configuration.PulseServer = mPulseServer.Text.Trim();
            configuration.Save();
            // Written last, so the registry records the folder only after every step above has
            // succeeded; next time OnDialogInit uses it as the default.
            Registry.TorbeTraSharedLocalMachine.SetString("PulseServerWebSite", webSite);
            return configuration;
        }

        private void AddField(string label, TextBox box, int y)
        {
            // Text boxes start at x = 130 and are 342 pixels wide; each label sits 3 pixels lower
            // so it lines up with the box text.
            box.Location = new Point(130, y);
            box.Width = 342;
            Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), AutoSize = true });
            Controls.Add(box);
        }
    }
}
