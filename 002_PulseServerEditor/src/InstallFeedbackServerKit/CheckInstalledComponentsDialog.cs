/*
 * Shows a two-column list of components the Pulse server needs, each marked Installed or Not
 * found, with Continue and Cancel buttons whose result Run returns. The checks run in
 * OnDialogInit, so the list fills when the dialog opens, not when it is constructed.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using TELTATRO.AppKit;

namespace B3.InstallFeedbackServerKit
{
    /// <summary>Checks what the Pulse server needs on this machine and shows what it found; Cancel aborts the setup.</summary>
    public class CheckInstalledComponentsDialog : Dialog
    {
        private readonly ListView mComponents = new ListView { Location = new Point(12, 12), Size = new Size(460, 110), View = View.Details, Name = "mComponents" };

        public CheckInstalledComponentsDialog()
        {
            Text = "Check Installed Components";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(484, 165);
            mComponents.Columns.Add("Component", 300);
            mComponents.Columns.Add("Status", 150);
            Button ok = new Button { Location = new Point(316, 132), Text = "Continue", DialogResult = DialogResult.OK };
            Button cancel = new Button { Location = new Point(397, 132), Text = "Cancel", DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { mComponents, ok, cancel });
        }

        public static DialogResult Run()
        {
            using (CheckInstalledComponentsDialog dialog = new CheckInstalledComponentsDialog())
            {
                // The using disposes the form after ShowDialog returns; the caller gets only OK or
                // Cancel.
                return dialog.ShowDialog();
            }
        }

        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
            Add("SQL server on this machine", DatabaseServerAnswers());
            Add("ASP.NET web services", Type.GetType("System.Web.Services.WebService, System.Web.Services, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a") != null);
        }

        private void Add(string component, bool found)
        {
            mComponents.Items.Add(new ListViewItem(new[] { component, found ? "Installed" : "Not found" }));
        }

        /// <summary>
        /// True when anything accepts a TCP connection on local port 3306, and the connection is
        /// closed at once; only a SocketException gives false.
        /// </summary>
        private static bool DatabaseServerAnswers()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect("127.0.0.1", 3306);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
