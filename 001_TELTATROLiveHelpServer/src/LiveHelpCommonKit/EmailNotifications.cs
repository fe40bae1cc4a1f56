/*
 * Holds the default subject, XHTML body and options text for each e-mail notification, plus the
 * registration mail, as public static strings. Each body is built from two private constants: a
 * shared comment-details paragraph and the reply and unsubscribe links. Placeholders between pipes
 * are left in the text to be filled in when a mail is sent. GetNotificationDescription gives a
 * one-line description for each EmailNotification value.
 */
namespace TELTATRO.LiveHelpCommonKit
{
    /// <summary>The default e-mail templates inserted for every new help system (and the registration mail).</summary>
    /// <remarks>The bodies are XHTML: the server removes the paragraphs "reply" and "links" when they don't apply.</remarks>
    public static class EmailNotifications
    {
        /// <summary>
        /// Shared by all three comment notifications; each |COMMENT_...| placeholder describes the
        /// new comment.
        /// </summary>
        private const string smCommentBlock =
            "<p>Username: |COMMENT_USERNAME|<br />Date: |COMMENT_DATE|<br />Subject: |COMMENT_SUBJECT|<br /><br />" +
            "Topic: |COMMENT_TOPIC_TITLE|<br />Comment: |COMMENT_TEXT|</p>";

        /// <summary>
        /// The remark above says the server removes these paragraphs by their ids "reply" and
        /// "links", so those ids must stay as they are.
        /// </summary>
        private const string smLinks =
            "<p id=\"reply\"><a href=\"|REPLY_LINK|\">Reply</a></p>" +
            "<p id=\"links\">If you do not want to receive these notifications, please click here: <a href=\"|UNSUBSCRIBE_LINK|\">Unsubscribe</a></p>";

        /// <summary>
        /// Subject placeholders carry a SUBJECT_ prefix and are named apart from the body's
        /// |HELP_SYSTEM_NAME|.
        /// </summary>
        public static string smSameHelpSystemSubject = "A comment has been added to |SUBJECT_HELP_SYSTEM_NAME|";
        /// <summary>
        /// The pieces are consts, so the concatenation is a compile-time constant and declaration
        /// order does not matter.
        /// </summary>
        public static string smSameHelpSystemNotification =
            "<html><body><div style=\"font-family: Verdana; font-size: 12px;\"><p>A comment has been added to the help system |HELP_SYSTEM_NAME|.</p>" +
            smCommentBlock + smLinks + "</div></body></html>";
        /// <summary>
        /// Every template starts with an empty item list.
        /// </summary>
        public static string smSameHelpSystemNotificationOptions = "<Items />";

        public static string smCommentReplySubject = "A reply has been added to your comment on |SUBJECT_TOPIC_TITLE|";
        /// <summary>
        /// Adds a second block with PARENT_ placeholders for the comment being replied to, before
        /// the links.
        /// </summary>
        public static string smCommentReplyNotification =
            "<html><body><div style=\"font-family: Verdana; font-size: 12px;\"><p>A reply has been added to your comment in |HELP_SYSTEM_NAME|.</p>" +
            smCommentBlock +
            "<p>Your comment:<br />Username: |PARENT_COMMENT_USERNAME|<br />Date: |PARENT_COMMENT_DATE|<br />Subject: |PARENT_COMMENT_SUBJECT|<br />" +
            "Topic: |PARENT_COMMENT_TOPIC_TITLE|<br />Comment: |PARENT_COMMENT_TEXT|</p>" + smLinks + "</div></body></html>";
        public static string smCommentReplyNotificationOptions = "<Items />";

        public static string smCommentAddedToTopicSubject = "A comment has been added to |SUBJECT_TOPIC_TITLE|";
        public static string smCommentAddedToTopicNotification =
            "<html><body><div style=\"font-family: Verdana; font-size: 12px;\"><p>A comment has been added to a topic you have commented on in |HELP_SYSTEM_NAME|.</p>" +
            smCommentBlock + smLinks + "</div></body></html>";
        public static string smCommentAddedToTopicNotificationOptions = "<Items />";

        public static string smRegistrationEmailSubject = "Pulse User Profile Activation";
        /// <summary>
        /// Unlike the comment notifications, this body has no styled div, comment block or links;
        /// its only placeholder is |REGISTRATION_LINK|.
        /// </summary>
        public static string smRegistrationEmail =
            "<html><body><p>Congratulations, you are one step away from completing your Pulse user profile activation.</p>" +
            "<p>Please complete the activation process by clicking the link below.</p>" +
            "<p><a href=\"|REGISTRATION_LINK|\">Complete Registration</a></p></body></html>";
        public static string smRegistrationEmailOptions = "<Items />";

        public static string GetNotificationDescription(EmailNotification notification)
        {
            // Alias names share values with their primary names (for example Reply equals
            // CommentReply), so they hit the same case; Comment (0) and any undefined value such
            // as (EmailNotification)7 fall to the default text.
            switch (notification)
            {
                case EmailNotification.CommentReply: return "Sent to a user when someone replies to his or her comment.";
                case EmailNotification.CommentAddedToTopic: return "Sent to users who have commented on a topic when a comment is added to it.";
                case EmailNotification.Registration: return "Sent to a user to activate his or her user profile.";
                case EmailNotification.SameHelpSystem: return "Sent to users of a help system when a comment is added to it.";
                default: return "Sent to the project users when a comment is added.";
            }
        }
    }
}
