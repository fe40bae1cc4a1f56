using TELTATRO.LicensingKit;
namespace TELTATRO.AppKit
{
    public class Application
    {
        public static Application Shared { get; private set; }
        public LicenseController LicenseController { get; set; }
    }
}
