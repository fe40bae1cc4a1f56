/*
 * Dialog page for setting two page addresses, one for a successful user profile activation and one
 * for a failed one, each with a browser preview under its combo box. InitializeComponent builds
 * the layout. When editing ends in either combo box, the matching preview navigates to the typed
 * text. The other dialog lifecycle overrides only call their base.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TELTATRO.CoreKit;

namespace App.FeedbackServerApp
{
    public class AdvancedDialogPage : TELTATRO.AppKit.Dialog
    {
        private IContainer components;
        private Label label1;
        private GroupBox groupBox1;
        private ComboBox sync_attribute_FeedbackServerUserProfileActivationFailurePage;
        private Label label2;
        private ComboBox sync_attribute_FeedbackServerUserProfileActivationSuccessPage;
        private TELTATRO.AppKit.CustomWebBrowser mActivationFailureBrowser;
        private TELTATRO.AppKit.CustomWebBrowser mActivationSuccessBrowser;

        public AdvancedDialogPage()
        {
            this.InitializeComponent();
        }

        protected override void OnDialogInit(EventArgs e)
        {
            base.OnDialogInit(e);
        }

        protected override void OnDialogVisible(EventArgs e)
        {
            base.OnDialogVisible(e);
        }

        protected override void OnAcceptInput(EventArgs e)
        {
            base.OnAcceptInput(e);
        }

        protected override void OnValidateInput(System.ComponentModel.CancelEventArgs e)
        {
            base.OnValidateInput(e);
        }

        protected override bool OnControlClicked(Control c)
        {
            return base.OnControlClicked(c);
        }

        /// <summary>
        /// Ending an edit in one of the two page boxes is handled here: the paired preview
        /// navigates to that box's raw text and the base handler is skipped. Edits in any other
        /// control go to the base class.
        /// </summary>
        protected override void OnTextEditingEnded(Control c)
        {
            if (c == sync_attribute_FeedbackServerUserProfileActivationSuccessPage)
            {
                mActivationSuccessBrowser.Navigate(sync_attribute_FeedbackServerUserProfileActivationSuccessPage.Text);
                return;
            }
            if (c == sync_attribute_FeedbackServerUserProfileActivationFailurePage)
            {
                mActivationFailureBrowser.Navigate(sync_attribute_FeedbackServerUserProfileActivationFailurePage.Text);
                return;
            }
            base.OnTextEditingEnded(c);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both previews start at about:blank with an initial document stream loaded from the
        /// form's resources. The labels, combo boxes and previews all sit in one group box, and
        /// each stretches horizontally with the window.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdvancedDialogPage));
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.mActivationFailureBrowser = new TELTATRO.AppKit.CustomWebBrowser();
            this.mActivationSuccessBrowser = new TELTATRO.AppKit.CustomWebBrowser();
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage = new System.Windows.Forms.ComboBox();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 25);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(126, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Activation success page:";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.mActivationFailureBrowser);
            this.groupBox1.Controls.Add(this.mActivationSuccessBrowser);
            this.groupBox1.Controls.Add(this.sync_attribute_FeedbackServerUserProfileActivationFailurePage);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(13, 13);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(608, 474);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "User Profile Activation Settings";
            // 
            // mActivationFailureBrowser
            // 
            this.mActivationFailureBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mActivationFailureBrowser.BorderColor = System.Drawing.Color.DarkGray;
            this.mActivationFailureBrowser.DocumentStream = ((System.IO.Stream)(resources.GetObject("mActivationFailureBrowser.DocumentStream")));
            this.mActivationFailureBrowser.DocumentText = "<HTML></HTML>\0";
            this.mActivationFailureBrowser.Location = new System.Drawing.Point(15, 292);
            this.mActivationFailureBrowser.Name = "mActivationFailureBrowser";
            this.mActivationFailureBrowser.Padding = new System.Windows.Forms.Padding(1);
            this.mActivationFailureBrowser.Size = new System.Drawing.Size(578, 150);
            this.mActivationFailureBrowser.TabIndex = 5;
            this.mActivationFailureBrowser.Url = new System.Uri("about:blank", System.UriKind.Absolute);
            // 
            // mActivationSuccessBrowser
            // 
            this.mActivationSuccessBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.mActivationSuccessBrowser.BorderColor = System.Drawing.Color.DarkGray;
            this.mActivationSuccessBrowser.DocumentStream = ((System.IO.Stream)(resources.GetObject("mActivationSuccessBrowser.DocumentStream")));
            this.mActivationSuccessBrowser.DocumentText = "<HTML></HTML>\0";
            this.mActivationSuccessBrowser.Location = new System.Drawing.Point(15, 69);
            this.mActivationSuccessBrowser.Name = "mActivationSuccessBrowser";
            this.mActivationSuccessBrowser.Padding = new System.Windows.Forms.Padding(1);
            this.mActivationSuccessBrowser.Size = new System.Drawing.Size(578, 158);
            this.mActivationSuccessBrowser.TabIndex = 2;
            this.mActivationSuccessBrowser.Url = new System.Uri("about:blank", System.UriKind.Absolute);
            // 
            // sync_attribute_FeedbackServerUserProfileActivationFailurePage
            // 
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage.FormattingEnabled = true;
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage.Location = new System.Drawing.Point(15, 264);
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage.Name = "sync_attribute_FeedbackServerUserProfileActivationFailurePage";
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage.Size = new System.Drawing.Size(578, 21);
            this.sync_attribute_FeedbackServerUserProfileActivationFailurePage.TabIndex = 4;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 248);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(115, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Activation failure page:";
            // 
            // sync_attribute_FeedbackServerUserProfileActivationSuccessPage
            // 
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage.FormattingEnabled = true;
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage.Location = new System.Drawing.Point(15, 41);
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage.Name = "sync_attribute_FeedbackServerUserProfileActivationSuccessPage";
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage.Size = new System.Drawing.Size(578, 21);
            this.sync_attribute_FeedbackServerUserProfileActivationSuccessPage.TabIndex = 1;
            // 
            // AdvancedDialogPage
            // 
            this.ClientSize = new System.Drawing.Size(633, 509);
            this.Controls.Add(this.groupBox1);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(641, 543);
            this.Name = "AdvancedDialogPage";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "Advanced";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
