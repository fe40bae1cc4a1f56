using System;
using System.Security.Cryptography;
using System.Text;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// This class provide a method to encrpyt password.
    /// </summary>
    public static class PasswordUtility
    {
        /// <summary>
        /// Method to encrpyt password.
        /// </summary>
        /// <param name="password">The password which need to be encrpyt.</param>
        /// <returns>The encrpyted password.</returns>
        public static string OneWayEncrypt(string password)
        {
            // The salt and 10000 iterations are fixed, so a password always gives the same output;
            // changing either changes every result.
            Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00}, 10000);
            byte[] bytes = rfc2898DeriveBytes.GetBytes(32);

            // 32 bytes encode to a 44-character Base64 string.
            return Convert.ToBase64String(bytes);
        }
    }
}
