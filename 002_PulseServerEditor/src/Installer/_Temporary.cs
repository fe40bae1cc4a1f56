// TEMPORARY, compile-only (the lead replaces these with the real main code and deletes this file).
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;

namespace B3.InstallFeedbackServerKit
{
    public class CheckInstalledComponentsDialog : Dialog
    {
        public static DialogResult Run() { throw new System.NotImplementedException(); }
    }

    public class FeedbackServerSetupWizardDialog : Dialog
    {
        public FeedbackServerWebSiteConfiguration OldFeedbackServerWebSiteConfiguration { get; set; }
        public string SqlServerOld { get; set; }
        public string DatabaseNameOld { get; set; }
        public string SqlUsernameOld { get; set; }
        public string SqlPasswordOld { get; set; }
        public FeedbackServerWebSiteConfiguration FeedbackServerWebSiteConfiguration { get; set; }
    }
}

namespace B3.FeedbackExplorerMdiEditorApi
{
    public class EditClearDataCommand : Command { }
}

namespace Client.Service.FeedbackExplorer
{
    public class ServiceClient
    {
        public ServiceClient(string url) { }
        public bool PerformTest(string secretKey) { throw new System.NotImplementedException(); }
    }
}
