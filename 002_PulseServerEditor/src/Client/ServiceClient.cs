using System.Web.Services;
using System.Web.Services.Protocols;

namespace Client.Service.FeedbackExplorer
{
    /// <summary>
    /// The client of the Pulse web site's service Feedback/Service.FeedbackExplorer/Service.asmx (SOAP).
    /// </summary>
    [WebServiceBinding(Name = "ServiceSoap", Namespace = "http://tempuri.org/")]
    public class ServiceClient : SoapHttpClientProtocol
    {
        public ServiceClient(string url)
        {
            Url = url;
        }

        /// <summary>Tests the web site with its secret key; true when the site accepts it and reaches its database.</summary>
        [SoapDocumentMethod("http://tempuri.org/PerformTest", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/",
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool PerformTest(string secretKey)
        {
            object[] results = Invoke("PerformTest", new object[] { secretKey });
            return (bool)results[0];
        }
    }
}
