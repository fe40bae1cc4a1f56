// Stand-in for the maker's framework TELTATRO.LicensingKeyKit (outside code that cannot be had): the DSA key
// manager that checks old-style (DSA-signed) keys. Only the members the project calls.
//
// An old-style key is Base64 text (white space ignored) of a UTF-8 payload followed by the 40-byte DSA (SHA-1)
// signature of that payload. The payload is a list of Name=Value fields separated by ';'; an evaluation key carries
// its last day as EndDate=yyyy-MM-dd. A key verifies only against a real DSA public key; the key files that ship
// with the project are blank placeholders holding no key, so every key is refused.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using TELTATRO.CoreKit;

namespace TELTATRO.LicensingKeyKit
{
    /// <summary>Verifies old-style DSA-signed keys and reads what they carry.</summary>
    public class DsaKeyManager
    {
        /// <summary>Length in bytes of a DSA signature over SHA-1 (r and s, 20 bytes each).</summary>
        private const int SignatureLength = 40;

        private ExecContext mExecContext;

        public DsaKeyManager()
        {
        }

        /// <summary>The context that refusals are logged to (may be null).</summary>
        public ExecContext ExecContext
        {
            get { return mExecContext; }
            set { mExecContext = value; }
        }

        /// <summary>
        /// Verifies the signature of a key against the DSA public key stored as XML (DSAKeyValue) at publicKey.
        /// </summary>
        /// <returns>True only when the key's signature is valid for that public key.</returns>
        public bool VerifyUserKey(IUrl publicKey, string key)
        {
            byte[] payload;
            byte[] signature;
            if (publicKey == null || !TryDecodeKey(key, out payload, out signature))
            {
                Log("The key is not a DSA-signed key.");
                return false;
            }

            string path = publicKey.ToFileSystemPath();
            if (!File.Exists(path))
            {
                Log("The public key file " + path + " does not exist.");
                return false;
            }

            try
            {
                DSAParameters parameters;
                if (!TryReadPublicKey(path, out parameters))
                {
                    // A blank placeholder holds no key: nothing can be verified against it.
                    Log("The public key file " + path + " holds no DSA key.");
                    return false;
                }

                using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider())
                {
                    dsa.ImportParameters(parameters);
                    bool isValid = dsa.VerifyData(payload, signature);
                    if (!isValid)
                    {
                        Log("The key's signature does not match the public key " + path + ".");
                    }
                    return isValid;
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is XmlException || ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Log("The public key file " + path + " holds no usable DSA key: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads a DSA public key from XML in the DSAKeyValue form (P, Q, G, Y and optionally J, Seed, PgenCounter,
        /// each Base64); false when the file holds no such key.
        /// </summary>
        private static bool TryReadPublicKey(string path, out DSAParameters parameters)
        {
            parameters = new DSAParameters();
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            if (root == null || root.LocalName != "DSAKeyValue")
            {
                root = doc.GetElementsByTagName("DSAKeyValue").Count > 0 ? (XmlElement)doc.GetElementsByTagName("DSAKeyValue")[0] : null;
            }
            if (root == null)
            {
                return false;
            }

            parameters.P = ReadKeyValue(root, "P");
            parameters.Q = ReadKeyValue(root, "Q");
            parameters.G = ReadKeyValue(root, "G");
            parameters.Y = ReadKeyValue(root, "Y");
            parameters.J = ReadKeyValue(root, "J");
            parameters.Seed = ReadKeyValue(root, "Seed");
            byte[] counter = ReadKeyValue(root, "PgenCounter");
            if (counter != null)
            {
                int value = 0;
                foreach (byte b in counter)
                {
                    value = (value << 8) | b;
                }
                parameters.Counter = value;
            }
            return parameters.P != null && parameters.Q != null && parameters.G != null && parameters.Y != null;
        }

        private static byte[] ReadKeyValue(XmlElement keyValue, string name)
        {
            foreach (XmlNode node in keyValue.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == name)
                {
                    string text = node.InnerText.Trim();
                    return text.Length == 0 ? null : Convert.FromBase64String(text);
                }
            }
            return null;
        }

        /// <summary>The end date a key carries (its EndDate field).</summary>
        /// <returns>The end date, or DateTime.MinValue for a key that cannot be decoded or carries none.</returns>
        public DateTime GetKeyEndDate(string key)
        {
            byte[] payload;
            byte[] signature;
            if (!TryDecodeKey(key, out payload, out signature))
            {
                return DateTime.MinValue;
            }

            string value = GetPayloadField(payload, "EndDate");
            DateTime endDate;
            if (value != null && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
            {
                return endDate;
            }
            return DateTime.MinValue;
        }

        /// <summary>Splits an old-style key into its payload and signature; false when the key has not that shape.</summary>
        internal static bool TryDecodeKey(string key, out byte[] payload, out byte[] signature)
        {
            payload = null;
            signature = null;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            StringBuilder text = new StringBuilder(key.Length);
            foreach (char c in key)
            {
                if (!char.IsWhiteSpace(c))
                {
                    text.Append(c);
                }
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(text.ToString());
            }
            catch (FormatException)
            {
                return false;
            }

            if (data.Length <= SignatureLength)
            {
                return false;
            }

            payload = new byte[data.Length - SignatureLength];
            signature = new byte[SignatureLength];
            Array.Copy(data, 0, payload, 0, payload.Length);
            Array.Copy(data, payload.Length, signature, 0, SignatureLength);
            return true;
        }

        /// <summary>The value of a Name=Value field of a key payload, or null.</summary>
        internal static string GetPayloadField(byte[] payload, string name)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(payload);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }

            foreach (string field in text.Split(';'))
            {
                int i = field.IndexOf('=');
                if (i > 0 && string.Equals(field.Substring(0, i).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return field.Substring(i + 1).Trim();
                }
            }
            return null;
        }

        private void Log(string message)
        {
            if (mExecContext != null)
            {
                mExecContext.LogStandard("DsaKeyManager: " + message);
            }
        }
    }
}
