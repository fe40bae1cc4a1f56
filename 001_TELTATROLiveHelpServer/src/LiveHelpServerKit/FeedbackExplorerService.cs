using System.Web.Hosting;
using System.Web.Services;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// The web service Feedback/Service.FeedbackExplorer/Service.asmx of the Pulse web site: the admin program's Web site Test.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    public class FeedbackExplorerService : WebService
    {
        /// <summary>Tests the site: its secret key and its Feedback database (LiveHelpServerController.PerformTest).</summary>
        [WebMethod]
        public bool PerformTest(string secretKey)
        {
            // Each call builds a new controller from the site's physical folder. A wrong key
            // throws instead of returning false.
            return new LiveHelpServerController(HostingEnvironment.ApplicationPhysicalPath).PerformTest(secretKey);
        }
    }
}
