namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>Messages of the licence gate sent back with a LiveHelpServerException.</summary>
    internal static class LHSS
    {
        public static string InvalidKey { get { return S.Get(17, "Key is invalid or expired."); } }

        public static string ExpiredKey { get { return S.Get(18, "Key has expired."); } }

        public static string InternalError { get { return S.Get(19, "An internal error occurred while verifying the key."); } }
    }
}
