using System;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// Class that represents a TELTATRO Pulse user
    /// </summary>
    public class PulseUser
    {
        #region Public Properties
        /// <summary>
        /// User guid
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// User first name
        /// </summary>
        public string FirstName { get; set; }

        /// <summary>
        /// User last name
        /// </summary>
        public string LastName { get; set; }

        /// <summary>
        /// User email
        /// </summary>
        public string EmailAddress { get; set; }
        #endregion // Public Properties
    }
}
