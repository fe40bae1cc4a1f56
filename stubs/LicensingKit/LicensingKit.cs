// Stand-in for the maker's framework TELTATRO.LicensingKit (outside code that cannot be had): the licence
// controller, its interface and its licence data file. Only the members the project calls.
//
// The licence stays in force: the trial runs its days from the first start, activation is always refused and every
// key is refused (VerifyLiveHelpKey here, DsaKeyManager.VerifyUserKey for old-style keys): nothing can be verified.
//
// Key shapes: an old-style key is Base64 text of a signed payload (see DsaKeyManager); a new-style key is groups
// of letters and digits joined by '-', whose first letter tells its kind: 'E' evaluation, 'S' subscription, any
// other a perpetual key.
//
// The licence data file is a small XML file:
//   <LicenseData Key="entered key" TrialStarted="2013-01-20T09:30:00.0000000+01:00">
//     <ActivationCode>activation code XML, as text</ActivationCode>
//   </LicenseData>
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

using TELTATRO.CoreKit;
using TELTATRO.LicensingKeyKit;

namespace TELTATRO.LicensingKit
{
    /// <summary>The key checks of a licence controller.</summary>
    public interface ILicenseController
    {
        bool IsOldKeyType(string key);

        bool IsEvaluationKey(string key);

        bool VerifyLiveHelpKey(string key, bool isMadCapMode);
    }

    /// <summary>Licence, trial and key state of a product, kept in its licence data file.</summary>
    public class LicenseController : ILicenseController
    {
        private bool mCreateDataFile;
        private LicenseDataFile mDataFile;

        public LicenseController()
            : this(null, false, null)
        {
        }

        /// <param name="regroot">Registry root of the product; this controller keeps all its data in the data file.</param>
        /// <param name="createDataFile">Whether to create the data file when it does not exist yet.</param>
        /// <param name="dataPath">Location of the data file; null for the default under "common:".</param>
        public LicenseController(string regroot, bool createDataFile, Url dataPath)
        {
            mCreateDataFile = createDataFile;
            InitializeDataFile(dataPath);
        }

        #region Properties
        /// <summary>Whether the controller may show its dialogs (activation wizard, messages).</summary>
        protected virtual bool ShowDialogs
        {
            get { return true; }
        }

        /// <summary>The public key that activation codes are signed for.</summary>
        public IUrl PublicKey { get; set; }

        /// <summary>Trial length in days.</summary>
        public int TrialLength { get; set; }

        /// <summary>Version of the key algorithm.</summary>
        public string KeyVersion { get; set; }

        /// <summary>Version of the trial algorithm.</summary>
        public int TrialVersion { get; set; }

        /// <summary>Days left in the trial; -1 once it has ended.</summary>
        public int TrialDaysLeft { get; protected set; }

        /// <summary>The licence data file.</summary>
        public LicenseDataFile DataFile
        {
            get { return mDataFile; }
        }

        /// <summary>The activation code received by the last activation, not yet stored in the data file.</summary>
        public string LastActivation { get; set; }

        /// <summary>Whether the product is activated.</summary>
        public bool IsActivated
        {
            get { return IsValidActivation(); }
        }

        /// <summary>The key the user entered (stored in the data file); null when none.</summary>
        public string EnteredKey
        {
            get { return mDataFile.Key; }
        }

        /// <summary>The page to buy the product.</summary>
        public string ECommercePage { get; set; }

        /// <summary>The page to buy a subscription.</summary>
        public string ECommerceSubscriptionPage { get; set; }

        /// <summary>Icon of the activation wizard.</summary>
        public IUrl WizardIcon { get; set; }

        /// <summary>Text of the wizard: what registering brings.</summary>
        public string RegisterBenefits { get; set; }

        /// <summary>Text of the wizard: what the trial lacks.</summary>
        public string TrialLimitations { get; set; }

        /// <summary>Colour of the wizard, e.g. "#15478b".</summary>
        public string WizardColorTheme { get; set; }

        /// <summary>Folder of the wizard's theme files.</summary>
        public IUrl WizardThemePath { get; set; }
        #endregion

        #region Data file
        /// <summary>Loads the data file at dataFilePath (null: the default), creating it if asked to.</summary>
        protected virtual void InitializeDataFile(Url dataFilePath)
        {
            if (dataFilePath == null)
            {
                string name = string.IsNullOrEmpty(GlobalVariables.ProgramTitle) ? "License" : GlobalVariables.ProgramTitle;
                dataFilePath = new Url("common:" + name + ".mcdat");
            }

            mDataFile = new LicenseDataFile(dataFilePath);
            if (mCreateDataFile && !mDataFile.SourceUrl.DoesFileExist())
            {
                SaveDataFile();
            }
        }

        /// <summary>Writes the data file.</summary>
        protected virtual void SaveDataFile()
        {
            mDataFile.Save();
        }

        private void SaveKeptDataFile()
        {
            if (mCreateDataFile || mDataFile.SourceUrl.DoesFileExist())
            {
                SaveDataFile();
            }
        }
        #endregion

        #region Trial
        /// <summary>Starts the trial on first use and computes the days left in it.</summary>
        public void InitTrialKeyValues()
        {
            InitTrialKeyValues(TrialLength);
            SaveKeptDataFile();
        }

        /// <summary>Starts the trial on first use and computes TrialDaysLeft from the trial start in the data file.</summary>
        protected virtual void InitTrialKeyValues(int trialLength)
        {
            DateTime now = DateTime.Now;
            if (mDataFile.TrialStarted == DateTime.MinValue)
            {
                mDataFile.TrialStarted = now;
            }

            TrialDaysLeft = trialLength - (int)(now - mDataFile.TrialStarted).TotalDays;

            // The trial ends when its days are over, or when the clock is before the release date or the trial start.
            if (TrialDaysLeft < 0 || now < mDataFile.TrialStarted || now < GlobalVariables.ApplicationReleaseDate)
            {
                TrialDaysLeft = -1;
                mDataFile.TrialExtensionLength = null;
            }
        }

        /// <summary>Whether the trial has ended.</summary>
        public virtual bool IsTrialExpired()
        {
            int trialLength = mDataFile.TrialExtensionLength ?? TrialLength;
            DateTime now = DateTime.Now;
            DateTime started = mDataFile.TrialStarted == DateTime.MinValue ? now : mDataFile.TrialStarted;
            int trialLeft = trialLength - (int)(now - started).TotalDays;

            return trialLeft < 0 || now < started || now < GlobalVariables.ApplicationReleaseDate;
        }

        /// <summary>Forgets the trial start, so that the trial starts again on the next start.</summary>
        protected virtual void ClearTrialKeyValues()
        {
            mDataFile.TrialStarted = DateTime.MinValue;
            mDataFile.TrialExtensionLength = null;
            TrialDaysLeft = TrialLength;
            SaveKeptDataFile();
        }
        #endregion

        #region Activation
        /// <summary>Forgets the stored activation.</summary>
        protected virtual void ResetStoredActivationData()
        {
            mDataFile.ActivationCodeXml = string.Empty;
            LastActivation = null;
        }

        /// <summary>
        /// Whether the stored activation is valid. An activation code is issued by the maker's activation service and
        /// signed for PublicKey; neither is available (the key file is a blank placeholder), so no activation code can
        /// be verified and activation is always refused.
        /// </summary>
        public bool IsValidActivation()
        {
            return false;
        }
        #endregion

        #region Keys
        /// <summary>Whether a key has the old (DSA-signed) shape; such keys are checked by DsaKeyManager.</summary>
        public bool IsOldKeyType(string key)
        {
            byte[] payload;
            return DsaKeyManager.TryDecodeKey(key, out payload);
        }

        /// <summary>
        /// Whether a key is an evaluation key: an old-style key that carries an end date, or a new-style key of
        /// kind 'E'. This reads the key's shape only; it says nothing about whether the key is genuine.
        /// </summary>
        public bool IsEvaluationKey(string key)
        {
            byte[] payload;
            if (DsaKeyManager.TryDecodeKey(key, out payload))
            {
                return DsaKeyManager.GetPayloadField(payload, "EndDate") != null;
            }
            return GetNewKeyKind(key) == 'E';
        }

        /// <summary>
        /// Verifies a new-style key. Its algorithm is the maker's and is not available, so no key can be verified
        /// here: every key is refused.
        /// </summary>
        public bool VerifyLiveHelpKey(string key, bool isMadCapMode)
        {
            return false;
        }

        /// <summary>Whether the entered key is an evaluation key.</summary>
        public bool IsEvaluationKey()
        {
            return IsEvaluationKey(EnteredKey);
        }

        /// <summary>Whether the entered key is a subscription key.</summary>
        public bool IsSubscriptionKey()
        {
            return GetNewKeyKind(EnteredKey) == 'S';
        }

        /// <summary>
        /// Whether the entered key's term is over: its end is the subscription date of the activation, or else the end
        /// date an old-style key carries. An evaluation or subscription key whose end is not known has no valid term.
        /// No entered key, or a perpetual key, has not expired.
        /// </summary>
        public bool IsKeyExpired()
        {
            string key = EnteredKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            DateTime? end = mDataFile.SubscriptionCodeDate;
            if (!end.HasValue && IsOldKeyType(key))
            {
                DateTime keyEnd = new DsaKeyManager().GetKeyEndDate(key);
                if (keyEnd != DateTime.MinValue)
                {
                    end = keyEnd;
                }
            }

            if (end.HasValue)
            {
                return end.Value <= DateTime.Now;
            }
            return IsEvaluationKey(key) || IsSubscriptionKey();
        }

        /// <summary>The kind letter of a new-style key (upper case), or '\0' for any other text.</summary>
        private static char GetNewKeyKind(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return '\0';
            }

            string[] groups = key.Trim().Split('-');
            if (groups.Length < 2)
            {
                return '\0';
            }
            foreach (string group in groups)
            {
                if (group.Length == 0)
                {
                    return '\0';
                }
                foreach (char c in group)
                {
                    if (!(c < 128 && char.IsLetterOrDigit(c)))
                    {
                        return '\0';
                    }
                }
            }
            return char.ToUpperInvariant(groups[0][0]);
        }
        #endregion
    }

    /// <summary>The licence data file: the entered key, the stored activation code and the trial start.</summary>
    public class LicenseDataFile
    {
        private const string RootName = "LicenseData";

        private Url mSourceUrl;
        private string mActivationCodeXml = string.Empty;
        private string mKey;
        private DateTime mTrialStarted = DateTime.MinValue;

        /// <summary>Opens the data file at sourceUrl; loads it when it exists.</summary>
        internal LicenseDataFile(Url sourceUrl)
        {
            mSourceUrl = sourceUrl;
            if (mSourceUrl.DoesFileExist())
            {
                Load();
            }
        }

        /// <summary>The stored activation code (XML as text); empty when the product was never activated.</summary>
        public string ActivationCodeXml
        {
            get { return mActivationCodeXml; }
            set { mActivationCodeXml = value ?? string.Empty; }
        }

        // The next four are granted by a verified activation code. None can be verified here (see
        // LicenseController.IsValidActivation), so nothing is granted.

        /// <summary>End of the activated subscription; null when none.</summary>
        public DateTime? SubscriptionCodeDate
        {
            get { return null; }
        }

        /// <summary>Licensed internal users.</summary>
        public int InternalPulseUsers
        {
            get { return 0; }
        }

        /// <summary>Licensed external users.</summary>
        public int ExternalPulseUsers
        {
            get { return 0; }
        }

        /// <summary>Licensed features, e.g. "Enterprise".</summary>
        public StringList Features
        {
            get { return new StringList(); }
        }

        /// <summary>Location of the data file.</summary>
        public IUrl SourceUrl
        {
            get { return mSourceUrl; }
        }

        /// <summary>
        /// Trial length granted by a trial extension; null for none. An extension comes with a verified extension
        /// code, so it is held for this run only and never read back from the file.
        /// </summary>
        public int? TrialExtensionLength { get; set; }

        /// <summary>The key the user entered; null when none.</summary>
        internal string Key
        {
            get { return mKey; }
        }

        /// <summary>When the trial started; DateTime.MinValue when it has not started.</summary>
        internal DateTime TrialStarted
        {
            get { return mTrialStarted; }
            set { mTrialStarted = value; }
        }

        internal void Save()
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = doc.CreateElement(RootName);
            doc.AppendChild(root);

            if (!string.IsNullOrEmpty(mKey))
            {
                root.SetAttribute("Key", mKey);
            }
            if (mTrialStarted != DateTime.MinValue)
            {
                root.SetAttribute("TrialStarted", mTrialStarted.ToString("o", CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(mActivationCodeXml))
            {
                XmlElement code = doc.CreateElement("ActivationCode");
                code.InnerText = mActivationCodeXml;
                root.AppendChild(code);
            }

            string path = mSourceUrl.ToFileSystemPath();
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                doc.Save(writer);
            }
        }

        private void Load()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(mSourceUrl.ToFileSystemPath());
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != RootName)
            {
                throw new XmlException("The licence data file " + mSourceUrl + " has no " + RootName + " element.");
            }

            mKey = root.HasAttribute("Key") ? root.GetAttribute("Key") : null;

            DateTime started;
            mTrialStarted = DateTime.TryParse(root.GetAttribute("TrialStarted"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out started)
                ? started.ToLocalTime()
                : DateTime.MinValue;

            XmlNode code = root.SelectSingleNode("ActivationCode");
            mActivationCodeXml = code == null ? string.Empty : code.InnerText;
        }
    }
}
