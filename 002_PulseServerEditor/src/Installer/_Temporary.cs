// TEMPORARY, compile-only (the lead replaces these with the real main code and deletes this file).
using System.Windows.Forms;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;

namespace Client.Service.FeedbackExplorer
{
    public class ServiceClient
    {
        public ServiceClient(string url) { }
        public bool PerformTest(string secretKey) { throw new System.NotImplementedException(); }
    }
}
