using System;
using System.Text;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpCommonKit;
using System.Data;
using System.Security.Cryptography;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// This class provides an interface that abstracts some of the smtp configuration details
    /// required to initialize the Smtp server for the Pulse feedback system.
    /// </summary>
    public class PulseEmailController
    {
        /// <summary>
        /// Shared with the static Unhash so the SMTP password is decrypted with this controller's
        /// database.
        /// </summary>
        private PulseDatabaseController mDatabase;
        public string SmtpServer
        {
            get
            {
                return GetPulseSetting(PulseGuids.smPulseSmtpServer);
            }
        }

        public string SmtpUsername
        {
            get
            {
                return GetPulseSetting(PulseGuids.smPulseSmtpUsername);
            }
        }

        public string SmtpPassword
        {
            get
            {
                PulseSetting p = GetCurrentPulseSetting(PulseGuids.smPulseSmtpPassword);
                if (p == null || string.IsNullOrEmpty(p.Setting))
                {
                    return string.Empty;
                }
                // The password is stored RSA-encrypted, so it is decrypted with the private key
                // setting. A missing or empty setting yields an empty string, not an error.
                return Unhash(p.Setting, mDatabase);
            }
        }

        public int SmtpPort
        {
            get
            {
                string port = GetPulseSetting(PulseGuids.smPulseSmtpPort);
                if (string.IsNullOrEmpty(port))
                {
                    // A missing port or one that is not an int falls back to 25.
                    return 25;
                }
                else
                {
                    int p = 25;
                    return int.TryParse(port, out p) ? p : 25;
                }
            }
        }

        public string EmailNotificationAddress
        {
            get
            {
                PulseSetting p = GetCurrentPulseSetting(PulseGuids.smPulseEmailNotificationConfig);
                if (p != null)
                {
                    return GetEmailSetting(p.Setting);
                }
                else
                {
                    return string.Empty;
                }
            }
        }
        
        public string EmailNotificationDisplay
        {
            get
            {
                PulseSetting p = GetCurrentPulseSetting(PulseGuids.smPulseEmailNotificationConfig);
                if (p != null)
                {
                    return GetEmailDisplaySetting(p.Setting);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        public bool EnableSSl
        {
            get
            {
                PulseSetting p = GetCurrentPulseSetting(PulseGuids.smPulseSmtpEnableSsl);
                if (p == null || string.IsNullOrEmpty(p.Setting))
                {
                    return false;
                }
                else
                {
                    bool r = false;
                    // TryParse leaves r false when the text is not "true" or "false"
                    // (case-insensitive), so bad values disable SSL.
                    bool.TryParse(p.Setting, out r);

                    return r;
                }
            }
        }

        public PulseEmailController(string dbserver, string feedbackDbName, string pulseDbName, string dbUser, string dbPassword)
        {
            // The shared controller is set up with the same connection details, so both point at
            // the same databases.
            mDatabase = new PulseDatabaseController(dbserver, feedbackDbName, pulseDbName, dbUser, dbPassword);

            // Initialize the shared controller
            PulseDatabaseController.InitShared(dbserver, feedbackDbName, pulseDbName, dbUser, dbPassword);
        }

        private string GetEmailSetting(string setting)
        {
            try
            {
                string emailToken = "\"email\":";
                int emailTokenIndex = setting.IndexOf(emailToken);
                int emailEnd = setting.IndexOf(",\"displayName\":");

                string email = setting.Substring(emailTokenIndex + emailToken.Length, emailEnd - emailTokenIndex - emailToken.Length);
                return email.Trim(new char[] { '"' });
            }
            catch
            {
                return string.Empty;
            }
        }
        private string GetEmailDisplaySetting(string setting)
        {
            try
            {
                string displayNameToken = "\"displayName\":";
                int displayNameTokenIndex = setting.IndexOf(displayNameToken);

                // The extra -1 drops the final character (the closing brace in the shape above).
                // That leaves "Ann" with its quotes, which Trim then removes.
                string display = setting.Substring(displayNameTokenIndex + displayNameToken.Length, setting.Length - displayNameTokenIndex - displayNameToken.Length - 1);
                return display.Trim(new char[] { '"' });
            }
            catch
            {
                return string.Empty;
            }
        }

        private PulseSetting GetCurrentPulseSetting(Guid id)
        {
            return mDatabase.GetPulseSetting(id);
        }

        private string GetPulseSetting(Guid id)
        {
            PulseSetting p = GetCurrentPulseSetting(id);
            if (p != null)
            {
                return p.Setting;
            }
            else
            {
                return string.Empty;
            }
        }

        #region Public Static Methods
        /// <summary>
        /// Method that allows admin and user for both servers to decrypt encrypted text
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        public static string Unhash(string setting, PulseDatabaseController database)
        {
            // Decryption uses the private-key setting and Hash uses the other key setting. The two
            // must be a matching RSA pair.
            PulseSetting k = database.GetPulseSetting(PulseGuids.smPulseAuthenticationPrivateKey);
            if (string.IsNullOrEmpty(setting) || k == null || string.IsNullOrEmpty(k.Setting))
            {
                return string.Empty;
            }
            return Unhash(setting, k.Setting);
        }

        /// <summary>
        /// Method that allows admin and user for both servers to encrypt text
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="database"></param>
        /// <returns></returns>
        public static string Hash(string setting, PulseDatabaseController database)
        {
            PulseSetting k = database.GetPulseSetting(PulseGuids.smPulseAuthenticationKey);
            if (string.IsNullOrEmpty(setting) || k == null || string.IsNullOrEmpty(k.Setting))
            {
                return string.Empty;
            }
            // Returns empty when the text or the key is missing, so callers cannot tell that case
            // from an empty value.
            return Hash(setting, k.Setting);
        }
        #endregion // Public Static Methods

        #region Private Static Methods

        /// <summary>
        /// Static function to decrypt the incoming encrypted text using the private key
        /// This is currently used to decrypt the password stored in the Admin
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        private static string Unhash(string setting, string prikey)
        {
            string result = null;

            //read the cypher from the db, convert it from base64 string to byte[]
            byte[] cypher = Convert.FromBase64String(prikey);

            //decrypt bits using RSA algorithm
            using (RSACryptoServiceProvider clsRSA = new RSACryptoServiceProvider())
            {
                // The key setting holds a base64 CSP key blob. A malformed key or ciphertext
                // throws here or in FromBase64String.
                clsRSA.ImportCspBlob(cypher);
                // The true selects OAEP padding. It must match the padding used in Hash.
                byte[] decrypted = clsRSA.Decrypt(Convert.FromBase64String(setting), true);

                //now convert the decyrpted bits back into a clear string
                result = System.Text.Encoding.UTF8.GetString(decrypted);
            }
            return result;
        }

        /// <summary>
        /// Static function to encrypt the text made available by the database.
        ///
        /// The Password in the Admin is stored in a hashed fashion using the public key
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="pubkey"></param>
        /// <returns></returns>
        private static string Hash(string setting, string pubkey)
        {
            //need public key cypher to encrypt
            byte[] cypher = null;
            cypher = Convert.FromBase64String(pubkey);

            string encryptedPassword;
            using (RSACryptoServiceProvider clsRSA = new RSACryptoServiceProvider())
            {
                clsRSA.ImportCspBlob(cypher);
                // OAEP adds random padding, so the same text encrypts differently each time.
                // Stored values cannot be compared by ciphertext. Input length is limited by the
                // key size.
                byte[] hashed = clsRSA.Encrypt(System.Text.Encoding.UTF8.GetBytes(setting), true);
                encryptedPassword = Convert.ToBase64String(hashed);
            }
            return encryptedPassword;
        }
        #endregion
    }
}
