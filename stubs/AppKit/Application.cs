// Stand-in for the maker's application framework TELTATRO.AppKit (outside code that cannot be had):
// the desktop application, its shared resources and the user-alert helper (Windows Forms).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKit;

namespace TELTATRO.AppKit
{
    /// <summary>The running desktop application; null in the web server.</summary>
    public class Application
    {
        public static Application Shared { get; private set; }

        public LicenseController LicenseController { get; set; }

        /// <summary>Whether a WPF shell hosts the editors.</summary>
        public virtual bool WpfHosted { get { return false; } }

        public virtual string RegistryRoot { get { return Title; } }

        public virtual string Title { get { return GlobalVariables.ProgramTitle; } }

        public virtual string AboutImageFile { get { return null; } }

        public virtual string SplashImageFile { get { return null; } }

        public virtual ReleaseStatus ReleaseStatus { get { return ReleaseStatus.GM; } }

        /// <summary>When this build stops working; DateTime.MinValue for never.</summary>
        public DateTime ExpiresOn { get; set; }

        public Icon Icon { get; set; }

        public IUrl WizardIcon { get; set; }

        public IUrl DebugReportUrl { get; set; }

        public B3.CheckForUpdatesKit.CheckForUpdatesController CheckForUpdatesController { get; set; }

        /// <summary>The root editor of the application (set when it is launched).</summary>
        public MdiEditor PrimaryEditor { get; internal set; }

        /// <summary>
        /// Makes this the shared application: publishes its title and release status, shows the splash, initializes
        /// it, and starts or checks the trial. An expired build or trial ends the program.
        /// </summary>
        public void StartUpShared()
        {
            Shared = this;
            GlobalVariables.ProgramTitle = Title;
            GlobalVariables.ReleaseStatus = ReleaseStatus;
            UserAlert ua = new UserAlert(null);
            if (ExpiresOn != DateTime.MinValue && DateTime.Now > ExpiresOn)
            {
                ua.ConfirmOK(string.Format("This version of {0} expired on {1:d}.", Title, ExpiresOn));
                Environment.Exit(1);
            }

            Editor.ShowSplashWindow(SplashImageFile);
            RegisterFileExtensions();
            InitShared();

            if (LicenseController != null && !LicenseController.IsActivated)
            {
                LicenseController.InitTrialKeyValues();
                if (LicenseController.TrialDaysLeft < 0)
                {
                    Editor.CloseSplashWindow();
                    ua.ConfirmOK(string.Format("The trial of {0} has ended. Activation is not available.", Title));
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>The licence state shown by the root editor, e.g. "Trial: 30 days left".</summary>
        internal string LicenseStatus
        {
            get
            {
                if (LicenseController == null || LicenseController.IsActivated)
                {
                    return string.Empty;
                }
                return string.Format("Trial: {0} days left", LicenseController.TrialDaysLeft);
            }
        }

        protected virtual void RegisterFileExtensions() { }

        protected virtual void InitShared() { }
    }

    /// <summary>Icons and images shipped with the program, as files under the Resources folder beside it.</summary>
    public class ApplicationResources
    {
        private static readonly ApplicationResources smShared = new ApplicationResources();

        public static ApplicationResources Shared { get { return smShared; } }

        /// <summary>The icon "resources:&lt;name&gt;.ico" (the anchor type is not needed here); null when missing.</summary>
        public Icon GetSharedIcon(Type resourceAnchor, string name)
        {
            string path = new Url("resources:" + name + ".ico").ToFileSystemPath();
            return File.Exists(path) ? new Icon(path) : null;
        }

        /// <summary>The image "resources:&lt;name&gt;.png"; null when missing.</summary>
        internal static Image GetImage(string name)
        {
            string path = new Url("resources:" + name + ".png").ToFileSystemPath();
            return File.Exists(path) ? Image.FromFile(path) : null;
        }
    }

    /// <summary>Shows messages and questions to the user.</summary>
    public class UserAlert
    {
        private readonly IWin32Window mOwner;

        public UserAlert(IWin32Window owner) { mOwner = owner; }

        /// <summary>Set by tests only: answers every alert instead of a person (gets the message, gives OK/Yes = true).</summary>
        public static Func<string, bool> Answer { get; set; }

        public string Message { get; set; }

        public void Format(string format, params object[] args) { Message = string.Format(format, args); }

        public void ConfirmOK() { ConfirmOK(Message); }

        public void ConfirmOK(string message) { Show(message, MessageBoxButtons.OK, MessageBoxIcon.Information); }

        public bool ConfirmYesNo(string message) { return Show(message, MessageBoxButtons.YesNo, MessageBoxIcon.Question); }

        public void ReportException(string message) { Show(message, MessageBoxButtons.OK, MessageBoxIcon.Error); }

        private bool Show(string message, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (Answer != null)
            {
                return Answer(message);
            }
            DialogResult result = MessageBox.Show(mOwner, message, GlobalVariables.ProgramTitle, buttons, icon);
            return result == DialogResult.OK || result == DialogResult.Yes;
        }
    }
}
