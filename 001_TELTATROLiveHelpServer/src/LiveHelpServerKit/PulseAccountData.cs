using System;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// Data object used to store Pulse account data for a LiveHelp webserver
    /// </summary>
    public class PulseAccountData
    {
        /// <summary>
        /// Account ID for feedback system
        /// </summary>
        public Guid FeedbackID { get; set; }

        /// <summary>
        /// Account login ID for feedback system
        /// </summary>
        public Guid LoginID { get; set; }

        /// <summary>
        /// Account ID for pulse feedback system
        /// </summary>
        public Guid AccountID { get; set; }

        /// <summary>
        /// Feed ID for pulse feedback system
        /// </summary>
        public Guid FeedID { get; set; }

        /// <summary>
        /// DomainSecurity ID for pulse feedback system
        /// </summary>
        public Guid DomainSecurityID { get; set; }

        /// <summary>
        /// InviteCode ID for pulse feedback system
        /// </summary>
        public Guid InviteCode { get; set; }
    }
}
