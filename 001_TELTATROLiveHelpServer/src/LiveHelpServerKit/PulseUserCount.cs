namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// Class that represents the number of internal and external users in the database
    /// </summary>
    public class PulseUserCount
    {
        #region Public Properties
        /// <summary>
        /// Number of internal users
        /// </summary>
        public int InternalUserCount { get; set; }

        /// <summary>
        /// Number of external users
        /// </summary>
        public int ExternalUserCount { get; set; }
        #endregion // Public Properties
    }
}
