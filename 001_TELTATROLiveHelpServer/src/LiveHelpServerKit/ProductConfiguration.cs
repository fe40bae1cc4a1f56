using System;

using TELTATRO.CoreKit;
using TELTATRO.LicensingKit;
using TELTATRO.WebServiceKit;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>Represents the licenseable product version.</summary>
    public static class ProductConfiguration
    {
        /// <summary>The name of the product.</summary>
        public const Brand Name = Brand.TorbeTraPulse;

        /// <summary>The version of the product.</summary>
        public const BrandVersion Version = BrandVersion.Koa;

        /// <summary>The product version.</summary>
        public const string ProgramVersion = "V3";

        /// <summary>The release status for a licensed release version.</summary>
        public static ReleaseStatus ProductReleaseStatus
        {
            get { return ReleaseStatus.GM; }
        }

        /// <summary>The title for the product.</summary>
        public static string ProductTitle
        {
            get
            {
                var s = "TorbeTra Pulse";
                // The release suffix is added only when the debug UI is not disabled. GM never
                // gets a suffix.
                if (GlobalVariables.DisableDebugUI == false)
                {
                    if (ProductReleaseStatus == ReleaseStatus.Beta)
                    {
                        s += " (Beta)";
                    }
                    else if (ProductReleaseStatus == ReleaseStatus.EarlyExperience)
                    {
                        s += " (Early Experience)";
                    }
                }

                return s;
            }
        }

        /// <summary>The date this product expires.</summary>
        public static readonly DateTime ExpiresOn = Value.GetDateTimeValue("March 15, 2013");

        /// <summary>The product version used in computing keys.</summary>
        public const int ProductKeyVersion = 3;

        /// <summary>The internal product version used in computing trial keys.</summary>
        /// <remarks>THIS VALUE SHOULD BE INCREMENTED WITH EVERY RELEASE ON WHICH THE KEY ALGORITHM IS CHANGED.</remarks>
        public const int ProductTrialVersion = 3;

        /// <summary>The trial length for final products.</summary>
        /// <remarks>This is used if the product is a final release.</remarks>
        public const int ProductTrialLengthFinal = 30;

        /// <summary>The trial length for non-final products.</summary>
        /// <remarks>This is used if the product is not a GM release.</remarks>
        public const int ProductTrialLengthNonFinal = 40;

        /// <summary>The release date for this product.</summary>
        public static readonly DateTime ApplicationReleaseDate = Value.GetDateTimeValue("January 14, 2013");

        private static Url smDataPath;

        /// <summary>The absolute path where data will go.</summary>
        public static Url DataPath
        {
            get
            {
                // The path is resolved on first access and then cached. Later changes to the
                // startup path or site configuration are not picked up.
                if (smDataPath == null)
                {
                    Url url = null;
                    // A startup folder named App_Data is taken to mean the code is running inside
                    // the web service.
                    if (Url.StartupPath.Name == "App_Data")
                    {
                        // This is the WS. Get the FeedbackServerWebSite configuration
                        var config = new FeedbackServerWebSiteConfiguration(null, "/");
                        // This falls back to the ProgramData folder when AppLog is null or empty.
                        if (config != null && string.IsNullOrEmpty(config.AppLog) == false)
                        {
                            url = new Url(config.AppLog);
                        }
                        else
                        {
                            // Otherwise use the default data folder under ProgramData
                            var defaultUrl = new Url(System.IO.Path.GetPathRoot(Environment.SystemDirectory), @"ProgramData");
                            defaultUrl.AppendFolder("TorbeTra Software");
                            defaultUrl.AppendFolder("Pulse");
                            url = defaultUrl;
                        }
                    }
                    else
                    {
                        url = new Url("common:");
                    }
                    smDataPath = url;
                }
                return (smDataPath);
            }
        }

        private static Url smLicenseDataFilePath;

        /// <summary>The absolute path of the license data file.</summary>
        public static Url LicenseDataFilePath
        {
            get
            {
                if (smLicenseDataFilePath == null)
                {
                    // The file name follows ProductTitle, so the title suffix changes it. For
                    // example, a Beta build with the debug UI enabled reads "TorbeTra Pulse
                    // (Beta).mcdat", while a GM build reads "TorbeTra Pulse.mcdat".
                    smLicenseDataFilePath = DataPath.AddFile(string.Format("{0}.mcdat", ProductTitle)).ToUrl();
                }
                return (smLicenseDataFilePath);
            }
        }

        private static Url smTrialDataFilePath;

        /// <summary>The absolute path of the trial data file.</summary>
        /// <remarks>This only exists when the product is still in trial mode.</remarks>
        public static Url TrialDataFilePath
        {
            get
            {
                if (smTrialDataFilePath == null)
                {
                    // This uses the same ProductTitle rule as the license file, with the .mcblob
                    // extension.
                    smTrialDataFilePath = DataPath.AddFile(string.Format("{0}.mcblob", ProductTitle)).ToUrl();
                }
                return (smTrialDataFilePath);
            }
        }
    }
}
