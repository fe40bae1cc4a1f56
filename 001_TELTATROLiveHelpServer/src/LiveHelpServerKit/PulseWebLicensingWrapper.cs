using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using TELTATRO.CoreKit;
using System.IO;
using System.Data;
using System.Resources;
using TELTATRO.LicensingKit;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// Instances come only from CreateController, since the constructor is private.
    /// </summary>
    public class PulseWebLicensingWrapper
    {
        private PulseLicenseController mController = null;

        /// <summary>
        /// Values are set before the controller is built because trial initialization reads
        /// GlobalVariables.ApplicationReleaseDate. With initValues false, the caller must have set
        /// those globals already.
        /// </summary>
        private PulseWebLicensingWrapper(bool initValues)
        {
            if (initValues)
            {
                InitializeLicenseValues();
            }
            InitializeLicenseController();
        }

        public static PulseWebLicensingWrapper CreateController(bool initValues)
		{
			return new PulseWebLicensingWrapper(initValues);
		}

        #region Initialization
        private void InitializeLicenseValues()
        {
            // Initialize branding variables
            Branding.Name = Brand.CoreErpWebDesk;
            Branding.Version = BrandVersion.Skagit50;
            GlobalVariables.ProgramVersion = "V3";

            GlobalVariables.ProgramTitle = ProductConfiguration.ProductTitle;
            GlobalVariables.ApplicationReleaseDate = ProductConfiguration.ApplicationReleaseDate;
        }

        private void InitializeLicenseController()
        {
            // Initialize key path
            mController = new PulseLicenseController(null, true, ProductConfiguration.LicenseDataFilePath, false);
            mController.PublicKey = new Url("resources:Activation/Public.xml");

            // Pre-release builds get a 40-day trial and release builds a 30-day one.
            if (ProductConfiguration.ProductReleaseStatus != ReleaseStatus.Release)
            {
                mController.TrialLength = 40;
            }
            else
            {
                mController.TrialLength = 30;
            }

            // Get the app versions
            mController.KeyVersion = ((int)3).ToString();
            mController.TrialVersion = 3;
            // Runs after KeyVersion and TrialVersion are set; the trial file name built in this
            // file uses both.
            mController.InitTrialKeyValues();
        }
        #endregion // Initialization

        public bool IsValidActivation()
        {
            return mController.IsValidActivation();
        }

        /// <summary>
        /// A stored activation code that is an empty string counts as none.
        /// </summary>
        public bool IsInTrial()
        {
            return !mController.IsActivated &&
                string.IsNullOrEmpty(mController.DataFile.ActivationCodeXml);
        }

        public bool IsTrialExpired()
        {
            // For pre-release builds, passing ExpiresOn ends the trial regardless of the trial
            // file.
            if (IsProductExpired())
            {
                return true;
            }
            return mController.IsTrialExpired();
        }

        /// <summary>
        /// Remaining days before the trial expires
        /// </summary>
        /// <returns>
        /// 0 the trial is expired
        /// >0 there are days left before the trial expires
        /// </returns>
        public int GetTrialRemainingDays()
        {
            return mController.TrialDaysLeft;
        }

        public bool IsSubscriptionKey()
        {
            // Evaluation keys count as subscription keys here, so IsKeyExpired checks their expiry
            // too.
            return mController.IsEvaluationKey() || mController.IsSubscriptionKey();
        }

        public bool IsEvaluationKey()
        {
            return mController.IsEvaluationKey();
        }

        /// <summary>
        /// Checks run in order: product expiry, trial, subscription expiry, then activation
        /// validity. An unexpired subscription key still falls through to the validity check.
        /// </summary>
        public bool IsKeyExpired()
        {
            if (IsProductExpired())
            {
                return true;
            }
            if(IsInTrial())
            {
                return IsTrialExpired();
            }
            else if(IsSubscriptionKey())
            {
                if (mController.IsKeyExpired())
                {
                    return true;
                }
            }

            // Not a subscription key or perpetual license, but is the activation valid?
            return !IsValidActivation();
        }

        public DateTime? GetSubscriptionEnd()
        {
            return mController.DataFile.SubscriptionCodeDate;
        }

        private bool IsProductExpired()
        {
            if (ProductConfiguration.ProductReleaseStatus != ReleaseStatus.Release)
            {
                // Return whether today is passed the last day of evaluation
                DateTime date = DateTime.Now.Date;
                // Both sides drop the time of day. On the ExpiresOn day itself diff is zero, so
                // the product still runs; from the next day diff is 86400 seconds and it expires.
                TimeSpan diff = date - ProductConfiguration.ExpiresOn.Date;
                return diff.TotalSeconds > 0;
            }

            return false;
        }

        public int AllowedInternalUserCount()
        {
            return mController.DataFile.InternalPulseUsers;
        }

        public int AllowedExternalUserCount()
        {
            return mController.DataFile.ExternalPulseUsers;
        }

        public bool IsEnterprise()
        {
            StringList features = mController.DataFile.Features;
            // A missing or empty feature list means not Enterprise.
            if (features == null || features.Count == 0)
            {
                return false;
            }
            else
            {
                return features.Contains("Enterprise");
            }
        }

        public int CurrentInternalUserCount()
        {
            // The user-count query needs the shared database controller, which is created here on
            // first use.
            InitSharedController();

            PulseUserCount pulseCount = PulseDatabaseController.Shared.GetUserCount();
            return pulseCount.InternalUserCount;
        }

        public int CurrentExternalUserCount()
        {
            InitSharedController();

            PulseUserCount pulseCount = PulseDatabaseController.Shared.GetUserCount();
            return pulseCount.ExternalUserCount;
        }

        private void InitSharedController()
        {
            // Initialize the shared controller if it has not yet been initialized
            if (PulseDatabaseController.Shared == null)
            {
                // The database connection settings come from the site configuration located
                // through the PulseServerWebSite registry value.
                string siteRoot = CoreKit.Registry.MadCapSharedLocalMachine.GetString("PulseServerWebSite", null);
                FeedbackServerWebSiteConfiguration config = new FeedbackServerWebSiteConfiguration(siteRoot, "/");
                PulseDatabaseController.InitShared(config.SQLServer, config.DatabaseName, config.PulseDatabaseName, config.SQLUsername, config.SQLPassword);
            }
        }
    }

    /// <summary>
    /// Trial state lives in a separate PulseTrialDataFile. Its name is derived from the public key
    /// contents, TrialVersion and KeyVersion.
    /// </summary>
    public class PulseLicenseController : LicenseController
    {
        #region Properties
        protected override bool ShowDialogs
        {
            get
            {
                return mShowDialogs;
            }
        }
        #endregion
        #region Fields
        private bool mShowDialogs = true;
        #endregion
        #region Constructors
        /// <summary>
        /// This constructor leaves mShowDialogs true.
        /// </summary>
        public PulseLicenseController() { }
        public PulseLicenseController(string regroot, bool createDataFile = true, Url dataPath = null, bool showDialogs = true)
            : base(regroot, createDataFile, dataPath)
        {
            mShowDialogs = showDialogs;
        }
        #endregion
        protected override void SaveDataFile()
        {
            base.SaveDataFile();
            // With showDialogs false, the file is saved but its permissions are left untouched.
            if (mShowDialogs)
            {
                // Even though this is likely not required, compatibility between the pulse server (web site) and
                // ActivateProduct will depend on it running, which will update the file permissions.
                if (DataFile.SourceUrl.DoesFileExist())
                {
                    TrySetFilePermissions(DataFile.SourceUrl.ToUrl());
                }
            }
        }

        protected override void InitializeDataFile(Url dataFilePath)
        {
            base.InitializeDataFile(dataFilePath);
        }

        protected override void InitTrialKeyValues(int trialLength)
        {
            // Compute a version number for the trial
            XmlDocument keyDigDoc = new XmlDocument();
            keyDigDoc.Load(PublicKey.ToFileSystemPath());
            // The addition is unchecked, so overflow wraps. Example: hash 1000 plus TrialVersion 3
            // gives 1003, and with KeyVersion "3" the name becomes "Trial_10033".
            int versionNo = keyDigDoc.OuterXml.GetHashCode() + TrialVersion;

            // Get trial key values
            string trialName = string.Format("Trial_{0}" + KeyVersion, versionNo);
            PulseTrialDataFile trialKeyFile = new PulseTrialDataFile(ProductConfiguration.TrialDataFilePath, trialName);
            // DateTime.MinValue means no trial has started, so the first run stamps the start.
            if(trialKeyFile.TrialStarted == DateTime.MinValue) // This is the first time we have activated
            {
                trialKeyFile.TrialStarted = DateTime.Now;
            }

            // Calculate trial days left
            TimeSpan diff = DateTime.Now - trialKeyFile.TrialStarted;
            // Whole days are truncated. Example: trialLength 30, started 10.6 days ago, gives 30 -
            // 10 = 20 days left.
            TrialDaysLeft = trialLength - (int)diff.TotalDays;

            // End the trial if the clock is before the release date or before the trial start.
            if(DateTime.Now.CompareTo(GlobalVariables.ApplicationReleaseDate) < 0 ||
               (trialKeyFile.TrialStarted != DateTime.MinValue && DateTime.Now.CompareTo(trialKeyFile.TrialStarted) < 0))
            {
                trialKeyFile.EndedKey = true;
                TrialDaysLeft = -1;
                DataFile.TrialExtensionLength = null;
            }

            // LastDayLeft holds the previous run's result. If more days are left now than then,
            // the clock went back and the trial ends. Example: last 12, now 15. After
            // ClearTrialKeyValues it is int.MaxValue, so this never fires on the first run.
            if(TrialDaysLeft > 0)
            {
                int lastDayLeft = trialKeyFile.LastDayLeft;
                if (lastDayLeft < TrialDaysLeft)
                {
                    trialKeyFile.EndedKey = true;
                    TrialDaysLeft = -1;
                    DataFile.TrialExtensionLength = null;
                }
            }
            // Stored before clamping, so an overrun such as -3 is kept as is.
            trialKeyFile.LastDayLeft = TrialDaysLeft;

            // EndedKey is sticky: once set, every later run forces -1 until ClearTrialKeyValues
            // resets it.
            if(TrialDaysLeft < 0 || trialKeyFile.EndedKey)
            {
                trialKeyFile.EndedKey = true;
                TrialDaysLeft = -1;
                DataFile.TrialExtensionLength = null;
            }

            // Save the trial values
            trialKeyFile.Save();

            // Update permissions for this file (if saving it above didn't change them)
            if (mShowDialogs)
            {
                // Even though this is likely not required, compatibility between the pulse server (web site) and
                // ActivateProduct will depend on it running, which will update the file permissions.
                if (trialKeyFile.SourceUrl.DoesFileExist())
                {
                    TrySetFilePermissions(trialKeyFile.SourceUrl.ToUrl());
                }
            }
        }

        public override bool IsTrialExpired()
        {
            // Get the trial length value
            int trialLength = TrialLength;
            // An extension replaces TrialLength; it is not added to it.
            if (DataFile != null && DataFile.TrialExtensionLength != null)
            {
                trialLength = (int)DataFile.TrialExtensionLength;
            }

            // Compute a version number for the trial
            XmlDocument keyDigDoc = new XmlDocument();
            keyDigDoc.Load(PublicKey.ToFileSystemPath());
            int versionNo = keyDigDoc.OuterXml.GetHashCode() + TrialVersion;

            // Get trial key values
            string trialName = string.Format("Trial_{0}" + KeyVersion, versionNo);
            PulseTrialDataFile trialKeyFile = new PulseTrialDataFile(ProductConfiguration.TrialDataFilePath, trialName);

            // Compute remaining trial days
            TimeSpan diff = DateTime.Now - trialKeyFile.TrialStarted;
            // Zero days left is not expired. Example: 30-day trial at 30.5 days gives 0; at 31
            // days it gives -1, which is expired.
            int trialLeft = trialLength - (int)diff.TotalDays;

            return (trialLeft < 0) || (trialKeyFile.EndedKey == true) ||
                // Expired if the clock is before the release date or before the trial start.
                (DateTime.Now.CompareTo(GlobalVariables.ApplicationReleaseDate) < 0) ||
                (trialKeyFile.TrialStarted != DateTime.MinValue && DateTime.Now.CompareTo(trialKeyFile.TrialStarted) < 0);
        }

        protected override void ClearTrialKeyValues()
        {
            // Compute a version number for the trial
            XmlDocument keyDigDoc = new XmlDocument();
            keyDigDoc.Load(PublicKey.ToFileSystemPath());
            int versionNo = keyDigDoc.OuterXml.GetHashCode() + TrialVersion;

            // Get trial key values
            string trialName = string.Format("Trial_{0}" + KeyVersion, versionNo);
            PulseTrialDataFile trialKeyFile = new PulseTrialDataFile(ProductConfiguration.TrialDataFilePath, trialName);
            // MinValue makes the next InitTrialKeyValues start a fresh trial, and int.MaxValue
            // keeps the clock-rollback check from firing on that first run.
            trialKeyFile.TrialStarted = DateTime.MinValue;
            trialKeyFile.EndedKey = false;
            trialKeyFile.LastDayLeft = int.MaxValue;
            trialKeyFile.Save();
        }

        protected override void ResetStoredActivationData()
        {
            // The activation code is cleared only when dialogs are shown; LastActivation is always
            // cleared.
            if (ShowDialogs)
            {
                // We do this intentionally here, so this way when you press "Back"
                // it will reset going forward
                DataFile.ActivationCodeXml = string.Empty;
            }
            LastActivation = null;
        }

        /// <summary>
        /// Any failure is swallowed. The rule grants the NetworkService account read and write
        /// access to data and attributes, plus read access to permissions, but not delete or
        /// permission changes.
        /// </summary>
        private void TrySetFilePermissions(Url filePath)
        {
            // Set Security for all users:
            try
            {
                SecurityIdentifier everyoneID = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

                // Create a new FileSecurity object for allow everyone read/write
                // privelages.
                FileSecurity security = new FileSecurity();
                security.AddAccessRule(
                    new FileSystemAccessRule(
                        everyoneID,
                        FileSystemRights.ReadData |
                        FileSystemRights.WriteData |
                        FileSystemRights.AppendData |
                        FileSystemRights.ReadExtendedAttributes |
                        FileSystemRights.WriteExtendedAttributes |
                        FileSystemRights.ReadAttributes |
                        FileSystemRights.WriteAttributes |
                        FileSystemRights.ReadPermissions |
                        FileSystemRights.Synchronize,
                        InheritanceFlags.None,
                        PropagationFlags.None,
                        AccessControlType.Allow
                        )
                    );

                // Apply our file security object to the activate file
                File.SetAccessControl(filePath.ToFileSystemPath(), security);
            }
            catch (Exception) { }
        }
    }
}
