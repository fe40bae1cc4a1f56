// Stand-in for the maker's framework TELTATRO.SqlKit: SelectServerDatabaseDialog (Windows Forms). Lists the databases
// of a SQL server that match DatabaseFilter (wildcards * and ?) and gives the one chosen with the server and login.
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TELTATRO.AppKit;

namespace TELTATRO.SqlKit
{
    public class SelectServerDatabaseDialog : Dialog
    {
        private readonly Label mNote = new Label { Location = new Point(12, 9), Size = new Size(360, 40) };
        private readonly TextBox mServer = new TextBox { Location = new Point(100, 55), Width = 272, Text = "localhost" };
        private readonly TextBox mUsername = new TextBox { Location = new Point(100, 82), Width = 272 };
        private readonly TextBox mPassword = new TextBox { Location = new Point(100, 109), Width = 272, UseSystemPasswordChar = true };
        private readonly Button mList = new Button { Location = new Point(12, 136), Width = 120, Text = "List databases" };
        private readonly ListBox mDatabases = new ListBox { Location = new Point(12, 165), Size = new Size(360, 120) };

        public SelectServerDatabaseDialog()
        {
            Text = "Select Server and Database";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(384, 330);
            Button ok = new Button { Location = new Point(216, 295), Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Location = new Point(297, 295), Text = "Cancel", DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { mNote, mServer, mUsername, mPassword, mList, mDatabases, ok, cancel });
            AddLabel("Server:", 58);
            AddLabel("Username:", 85);
            AddLabel("Password:", 112);
        }

        public string HelpSystemCSHID { get; set; }

        public string NoteText { set { mNote.Text = value; } }

        /// <summary>Names of the databases offered, e.g. "TorbeTraFeedbackServer*".</summary>
        public string DatabaseFilter { get; set; }

        public string ServerName { get { return mServer.Text.Trim(); } }

        public string Database { get { return mDatabases.SelectedItem as string; } }

        public string Username { get { return mUsername.Text.Trim(); } }

        public string Password { get { return mPassword.Text; } }

        protected override bool OnControlClicked(Control c)
        {
            if (c != mList)
            {
                return base.OnControlClicked(c);
            }
            mDatabases.Items.Clear();
            try
            {
                Regex filter = new Regex("^" + Regex.Escape(DatabaseFilter ?? "*").Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
                mDatabases.Items.AddRange(SqlHelpers.ListDatabases(ServerName, Username, Password).Where(name => filter.IsMatch(name)).ToArray());
            }
            catch (System.Exception ex)
            {
                UA.ReportException(string.Format("Unable to list the databases of {0}: {1}", ServerName, ex.Message));
            }
            return true;
        }

        protected override void OnValidateInput(CancelEventArgs e)
        {
            if (!ValidateNonEmpty(mServer, "server"))
            {
                e.Cancel = true;
                return;
            }
            if (Database == null)
            {
                UA.ReportException("Please select a database.");
                ShowValidationError(mDatabases);
                e.Cancel = true;
                return;
            }
            base.OnValidateInput(e);
        }

        private void AddLabel(string text, int y)
        {
            Controls.Add(new Label { Text = text, Location = new Point(12, y), AutoSize = true });
        }
    }
}
