using System;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// Class that represents a TELTATRO Pulse Feedback help system
    /// </summary>
    public class PulseHelpSystem
    {
        #region Public Properties
        /// <summary>
        /// Feedback help system that is created when this pulse instance is created
        /// </summary>
        public FeedbackHelpSystem FeedbackSystem { get; set; }

        /// <summary>
        /// System ID for this Pulse help system
        /// </summary>
        public Guid SystemID{ get; set; }

        /// <summary>
        /// Account ID for this Pulse help system
        /// </summary>
        public Guid AccountID{ get; set; }

        /// <summary>
        /// Feed ID (presentation) for this Pulse help system
        /// </summary>
        public Guid FeedID{ get; set; }

        /// <summary>
        /// Feed filter ID (pulse project) for this Pulse help system
        /// </summary>
        public Guid FeedFilterID{ get; set; }
        #endregion // Public Properties
    }
}
