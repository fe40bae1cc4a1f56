// Stand-in for the maker's framework TELTATRO.LicensingKeyKit (outside code that cannot be had): the DSA key
// manager that checks old-style (DSA-signed) keys. Only the members the project calls.
//
// No key can be verified here: VerifyUserKey refuses every key without reading any file.
//
// An old-style key is Base64 text (white space ignored) of a UTF-8 payload followed by its 40-byte signature. The
// payload is a list of Name=Value fields separated by ';'; an evaluation key carries its last day as
// EndDate=yyyy-MM-dd.
using System;
using System.Globalization;
using System.Text;

using TELTATRO.CoreKit;

namespace TELTATRO.LicensingKeyKit
{
    /// <summary>Checks old-style keys (always refused) and reads what they carry.</summary>
    public class DsaKeyManager
    {
        /// <summary>Length in bytes of the signature that ends an old-style key.</summary>
        private const int SignatureLength = 40;

        /// <summary>The context that refusals are logged to (may be null).</summary>
        public ExecContext ExecContext { get; set; }

        /// <summary>Refuses the key: no key can be verified here.</summary>
        public bool VerifyUserKey(IUrl publicKey, string key)
        {
            if (ExecContext != null)
            {
                ExecContext.LogStandard("DsaKeyManager: no key can be verified here; the key is refused.");
            }
            return false;
        }

        /// <summary>The end date a key carries (its EndDate field).</summary>
        /// <returns>The end date, or DateTime.MinValue for a key that cannot be decoded or carries none.</returns>
        public DateTime GetKeyEndDate(string key)
        {
            byte[] payload;
            DateTime endDate;
            if (TryDecodeKey(key, out payload)
                && DateTime.TryParseExact(GetPayloadField(payload, "EndDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
            {
                return endDate;
            }
            return DateTime.MinValue;
        }

        /// <summary>The payload of an old-style key; false when the key has not that shape.</summary>
        internal static bool TryDecodeKey(string key, out byte[] payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(key);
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
            Array.Copy(data, payload, payload.Length);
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
    }
}
