using System;

namespace TELTATRO.LiveHelpServerKit
{
    /// <summary>
    /// Class that represents a TELTATRO Pulse Feedback help system
    /// </summary>
    public class FeedbackHelpSystem
    {
        #region Public Properties
        /// <summary>
        /// LiveHelpID for this feedback help system
        /// </summary>
        public int LiveHelpID{ get; set; }

        /// <summary>
        /// LiveHelpKey for this feedback help system
        /// </summary>
        public string LiveHelpKey{ get; set; }

        /// <summary>
        /// Name for this feedback help system
        /// </summary>
        public string HelpSystemName{ get; set; }

        /// <summary>
        /// Feed associated with this help system. Used if a help system is being created with
        /// an already distributed configuration (SC1046 - migration)
        /// </summary>
        public Guid? PulseFeedID{ get; set; }
        #endregion // Public Properties

        #region Public Statics
        /// <summary>
        /// Default name of the help system
        /// </summary>
        /// <param name="postfix">Postfix to make this default name unique</param>
        /// <returns>New help system name</returns>
        public static string GetDefaultSystemName(string postfix)
        {
            // The postfix is appended after a space, e.g. "7" gives "Help System 7". A null
            // postfix is formatted as empty, giving "Help System " with a trailing space, so
            // uniqueness rests on the caller.
            return string.Format("Help System {0}", postfix);
        }
        #endregion // Public Statics
    }
}
