/*
 * Builds and sends the server's notification emails: account activation, user-allowance warnings
 * to the admin group, new-comment and reply notices, and reports of topic ratings, empty searches
 * and context-sensitive help calls. Activation, comment and reply mails first try a stored
 * notification text looked up by help-system key and fill its pipe-delimited tokens such as
 * |REPLY_LINK|. When that text is unusable, they build an HTML body in code instead. Rating,
 * search and help-call reports fill elements by id in XML resource pages. Links are rooted at
 * mEmailWebsite, whose scheme may be settled by a live https probe, and each sending method ends
 * in TrySendEmail with the shared mMailSender.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Web;
using TELTATRO.CoreKit;
using System.Data.SqlClient;
using TELTATRO.WebServiceKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.AppKit;
using TELTATRO.LicensingKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.XmlKit;
using System.Xml;
using System.Net.Mail;
using System.Net;
using TELTATRO.SqlKit;
using TELTATRO.LicensingKeyKit;
using TELTATRO.TaskSchedulerKit;
using TELTATRO.IndexingKit;
using TELTATRO.IndexingQueryKit;

namespace TELTATRO.LiveHelpServerKit
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "This is a singelton object in server app that should not be disposed...")]
    public partial class LiveHelpServerController : Controller
    {
        #region Email notifications

        /// <summary>
        /// Uses an empty key rather than a help-system key, so the registration text is one
        /// server-wide entry. Both out values are filled from the stored entries when both exist.
        /// If either key is absent, both are overwritten by the hardcoded page, so a stored body is
        /// discarded when only the subject is missing. Only absence triggers this; an entry holding
        /// an empty string is returned as is, unlike the IsNullOrEmpty checks in the comment and
        /// reply template methods.
        /// </summary>
        private void GetActivationEmailNotification(out String emailSource, out String emailSubject)
        {
            Dictionary<string, string> notifText = GetEmailNotification(String.Empty,
                                                                        EmailNotification.RegistrationAndActivation);

            // We need a fall-back if the email notification db blob gets removed somehow...
            // if we sense something is missing, then populate the message text parts
            // that we might need in a pinch with the most current hardcoded version.
            if (!notifText.TryGetValue("EmailText", out emailSource)
                || !notifText.TryGetValue("EmailSubject", out emailSubject))
            {
                // Because the block assigns both emailSubject and emailSource, the out parameters
                // are definitely assigned on every path even when the short-circuited TryGetValue
                // for the subject never ran.
                emailSubject = "Pulse User Profile Activation";
                StringBuilder emailBodyTextSB = new StringBuilder();
                emailBodyTextSB.AppendLine("<html>");
                emailBodyTextSB.AppendLine("<body>");

                emailBodyTextSB.Append("<p>");
                emailBodyTextSB.Append(
                    "Congratulations, you are one step away from completing your Pulse user profile activation.");
                emailBodyTextSB.Append("</p>");

                emailBodyTextSB.Append("<p>");
                emailBodyTextSB.Append(S.Get(3,
                                             "Please complete the activation process by clicking the link below."));
                emailBodyTextSB.Append("</p>");

                // The |REGISTRATION_LINK| token is left in the markup on purpose;
                // SendActivationEmail replaces it, so a stored text must use the same token for
                // the link to appear.
                emailBodyTextSB.AppendLine(
                    string.Format("<p><a href='|REGISTRATION_LINK|'>{0}</a></p>",
                                 S.Get(4, "Complete Registration")));

                // The closing signature paragraphs are added only when mIsTorbeTraFeedbackServer
                // is set; otherwise the fallback body ends after the link paragraph.
                if (mIsTorbeTraFeedbackServer)
                {
                    emailBodyTextSB.Append("<p>");
                    emailBodyTextSB.Append(S.Get(5, "Sincerely,"));
                    emailBodyTextSB.Append("</p>");
                    emailBodyTextSB.Append("<p>");
                    emailBodyTextSB.Append("TorbeTra Software");
                    emailBodyTextSB.Append("</p>");
                }

                emailBodyTextSB.AppendLine("</body>");
                emailBodyTextSB.AppendLine("</html>");
                emailSource = emailBodyTextSB.ToString();
            }
        }

        /// <summary>
        /// Gets the activation text and subject, then replaces every |REGISTRATION_LINK| occurrence
        /// with validateLink exactly as given, without encoding, so the caller must supply a link
        /// that is already a valid URL. The address is lowercased before it goes to TrySendEmail.
        /// </summary>
        public void SendActivationEmail(string emailAddress, string validateLink)
        {
            String emailSource, emailSubject;
            GetActivationEmailNotification(out emailSource, out emailSubject);

            StringBuilder email = new StringBuilder(emailSource);
            email.Replace("|REGISTRATION_LINK|", validateLink);

            TrySendEmail(mMailSender, emailAddress.ToLower(), emailSubject, email.ToString());
        }

        /// <summary>
        /// Builds the activation link from two profile items and hands it to the public overload.
        /// new Guid throws a FormatException when the SecretGuid item is not a parseable GUID, and
        /// no email is sent in that case.
        /// </summary>
        private void SendActivationEmail(string emailAddress, TELTATRO.LiveHelpCommonKit.UserProfile userProfileData,
                                         String pLanguage)
        {
            Guid userActivationGuid = new Guid(userProfileData.Items["SecretGuid"]);
            string uiLanguageOrderString = userProfileData.Items["UILanguageOrder"];
            new StringList(uiLanguageOrderString, ';');

            // The GUID is written in its default hyphenated form and the language order string is
            // inserted as stored. For example a stored order "en;de" gives a link ending in
            // FinishActivateUser.aspx?SecretGuid=<guid>&UILanguageOrder=en;de.
            string activationLink = String.Format("{0}?SecretGuid={1}&UILanguageOrder={2}",
                                                  mEmailWebsite.AddFile("FinishActivateUser.aspx").ToString(),
                                                  userActivationGuid, uiLanguageOrderString);

            SendActivationEmail(emailAddress, activationLink);
        }

        /// <summary>
        /// Sends a fixed subject and body to the list returned by
        /// PulseDatabaseController.Shared.GetAdminGroupEmails(). Nothing here compares user counts,
        /// so whoever calls it decides that the 90 percent point has been reached.
        /// </summary>
        public void SendUserCountApproachingMaxEmail()
        {
            var sub = "[TorbeTra Pulse]: You have reached 90% of your user allowance";
            var body =
                @"You have reached 90% of your registered Pulse user allowance. To obtain more registration seats, please contact <a href=""mailto:sales@vendor.example"">sales@vendor.example</a>.";
            TrySendEmail(mMailSender, PulseDatabaseController.Shared.GetAdminGroupEmails(), sub, body);
        }

        /// <summary>
        /// Same pattern as the 90 percent warning, with wording saying registration has stopped.
        /// The method itself checks no count and does not block anything.
        /// </summary>
        public void SendUserCountMaxReachedEmail()
        {
            var sub = "[TorbeTra Pulse]: You have reached 100% of your user allowance";
            var body =
                @"You have reached 100% of your registered Pulse user allowance. Pulse will continue to function normally, but no more users will be able to register until you obtain more registration seats from <a href=""mailto:sales@vendor.example"">sales@vendor.example</a>.";
            TrySendEmail(mMailSender, PulseDatabaseController.Shared.GetAdminGroupEmails(), sub, body);
        }

        /// <summary>
        /// Code-built body for a new-comment notice, used directly or as the fallback of
        /// SendNewCommentNotificationFromTemplate. The subject keeps a generic text unless a topic
        /// title is given. The format places the help system name ({1}) before the title ({0}), so
        /// title "Setup" and name "Guide" give "...: Guide - A new comment has been added to
        /// Setup". An empty name still leaves the " - " separator.
        /// </summary>
        private void SendNewCommentNotification(string tid, string emailAddress, string liveHelpKey, string topicPath,
                                                string topicTitle, CommentData commentData, bool includeSetStatusLinks)
        {
            string source = "";

            var subject = "[TorbeTra Pulse]: A new comment has been added to your help system";
            if (!String.IsNullOrEmpty(topicTitle))
            {
                string helpSysName = GetHelpSystemName(liveHelpKey);
                subject = string.Format("[TorbeTra Pulse]: {1} - A new comment has been added to {0}",
                                        topicTitle, string.IsNullOrEmpty(helpSysName) ? string.Empty : helpSysName);
            }

            // Every value taken from the comment, topic or path is passed through
            // HttpUtility.HtmlEncode before it is appended. A comment containing "<b>" therefore
            // shows as literal text instead of changing the email markup.
            StringBuilder emailSB = new StringBuilder();
            emailSB.AppendLine("<html>");
            emailSB.AppendLine("<body>");
            emailSB.Append("<div style='font-family: Verdana; font-size: 12px;'>");
            emailSB.Append("<p>");
            emailSB.AppendFormat("A new comment has been added to {0} in your help system",
                                 HttpUtility.HtmlEncode(topicTitle));
            emailSB.Append("</p>");
            emailSB.Append("<p>");
            emailSB.AppendFormat("{0}: {1}", S.Get(12, "Username"),
                                 HttpUtility.HtmlEncode(commentData.Username));
            emailSB.Append("<br />");
            emailSB.AppendFormat("{0}: {1}", S.Get(13, "Date"),
                                 HttpUtility.HtmlEncode(commentData.Timestamp.ToString()));
            emailSB.Append("<br />");
            emailSB.AppendFormat("{0}: {1}", S.Get(14, "Subject"),
                                 HttpUtility.HtmlEncode(commentData.Subject));
            emailSB.Append("<br />");
            emailSB.AppendFormat("{0}: {1}", S.Get(15, "Topic"),
                                 HttpUtility.HtmlEncode(topicPath));
            emailSB.Append("<br />");
            emailSB.AppendFormat("{0}: {1}", "Title", HttpUtility.HtmlEncode(topicTitle));
            emailSB.Append("<br />");
            emailSB.AppendFormat("{0}: {1}", S.Get(16, "Comment"),
                                 HttpUtility.HtmlEncode(commentData.Comment));
            emailSB.Append("</p>");
            // The quoted parent block is added only for replies, meaning a non-empty
            // ParentCommentID. It fetches the parent through GetCommentData but reuses this call's
            // topicPath and topicTitle rather than values stored with the parent.
            if (commentData.ParentCommentID != Guid.Empty)
            {
                var parentCommentData = GetCommentData(commentData.ParentCommentID);
                emailSB.Append("<p>");
                emailSB.Append(S.Get(50, "This was sent in response to the following comment:"));
                emailSB.Append("</p>");
                emailSB.Append("<p>");
                emailSB.AppendFormat("{0}: {1}", S.Get(12, "Username"),
                                     HttpUtility.HtmlEncode(parentCommentData.Username));
                emailSB.Append("<br />");
                emailSB.AppendFormat("{0}: {1}", S.Get(13, "Date"),
                                     HttpUtility.HtmlEncode(parentCommentData.Timestamp.ToString()));
                emailSB.Append("<br />");
                emailSB.AppendFormat("{0}: {1}", S.Get(14, "Subject"),
                                     HttpUtility.HtmlEncode(parentCommentData.Subject));
                emailSB.Append("<br />");
                emailSB.AppendFormat("{0}: {1}", S.Get(15, "Topic"),
                                     HttpUtility.HtmlEncode(topicPath));
                emailSB.Append("<br />");
                emailSB.AppendFormat("{0}: {1}", "Title", HttpUtility.HtmlEncode(topicTitle));
                emailSB.Append("<br />");
                emailSB.AppendFormat("{0}: {1}", S.Get(16, "Comment"),
                                     HttpUtility.HtmlEncode(parentCommentData.Comment));
                emailSB.Append("</p>");
            }

            // Note that initially we don't know whether an SSL certificate is installed for the domain that hosts pulse, so we create two versions
            // of the conculded website's URL - one prefaced with https:// and one with http://
            // Then we test to see if an SSL website is available for that domain. If it is, then we use the https version. If not, we use the http version.
            IUrl emailWebsite = null;
            // The scheme choice is repeated verbatim in the template and reply methods, so a
            // change here must be mirrored there. The probe is a synchronous GET through
            // HttpWebRequest with its default 100-second timeout, and it runs once for every
            // notification sent. GetResponse throws WebException for DNS or TLS failures and also
            // for HTTP error statuses, so an https site answering 404 or 500 at this address is
            // treated as having no https. Exceptions other than WebException are not caught and
            // end the send.
            if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                // The url has been explicitly configured with an https address, so we use that
            {
                emailWebsite = mEmailWebsite;
            }
            else
            {
                // Only the scheme differs between the probed and the fallback URL; both are
                // "https:" or "http:" prepended to mEmailWebsite.ToNoScheme().
                emailWebsite = new Url("https:" + mEmailWebsite.ToNoScheme());
                // When mIsTorbeTraFeedbackServer is set, no request is made and the https form is
                // used unconditionally.
                if (!mIsTorbeTraFeedbackServer) // Don't check for PSV and TorbeTra-hosted sites because they're assumed to be https
                {
                    try
                    {
                        var httpRequest = WebRequest.Create(emailWebsite.ToString()) as HttpWebRequest;
                        HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                        httpResponse.Close();
                    }
                    catch (System.Net.WebException ex) // If this occurs, then we're not using https
                    {
                        emailWebsite = new Url("http:" + mEmailWebsite.ToNoScheme());
                    }
                }
            }

            emailSB.Append("<p>");
            // All three moderation links share one base carrying the escaped help-system key and
            // the comment GUID; only Action differs, set to the byte value of a CommentStatus
            // member. For example Hide produces
            // ...SetCommentStatus.aspx?LiveHelpKey=<key>&CommentID=<guid>&Action=<byte of
            // CommentStatus.Hidden>.
            if (includeSetStatusLinks)
            {
                string setStatusLinkSansAction = String.Format("{0}?LiveHelpKey={1}&CommentID={2}",
                                                               emailWebsite.AddFile("SetCommentStatus.aspx").ToString(),
                                                               TELTATRO.CoreKit.StringHelpers.EscapeDataString(liveHelpKey),
                                                               commentData.CommentID);
                var acceptLink = String.Format("{0}&Action={1}", setStatusLinkSansAction, (byte)CommentStatus.Visible);
                var hideLink = String.Format("{0}&Action={1}", setStatusLinkSansAction, (byte)CommentStatus.Hidden);
                var discardLink = String.Format("{0}&Action={1}", setStatusLinkSansAction, (byte)CommentStatus.Discarded);
                emailSB.AppendFormat("<a href=\"{0}\">{1}</a>", acceptLink, S.Get(8, "Accept"));
                emailSB.Append("<br />");
                emailSB.Append("<br />");
                emailSB.AppendFormat("<a href=\"{0}\">{1}</a>", hideLink, S.Get(37, "Hide"));
                emailSB.Append("<br />");
                emailSB.Append("<br />");
                emailSB.AppendFormat("<a href=\"{0}\">{1}</a>", discardLink,
                                     S.Get(9, "Discard"));
                emailSB.Append("<br />");
                emailSB.Append("<br />");
            }

            // A reply link is offered only when the recipient address has a user profile, because
            // the link carries that profile's "Guid" item as UserID. Recipients without a profile
            // get the paragraph without the link.
            var userProfile = GetUserProfile(emailAddress);
            if (userProfile != null)
            {
                // tid and the profile GUID go through EscapeDataString so characters like '&' or
                // '/' cannot break the query string. CommentID is a GUID and needs no escaping.
                var replyLink = String.Format("{0}?Topic={1}&CommentID={2}&UserID={3}",
                                              emailWebsite.AddFile("ReplyComment.aspx").ToString(),
                                              TELTATRO.CoreKit.StringHelpers.EscapeDataString(tid),
                                              commentData.CommentID,
                                              TELTATRO.CoreKit.StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
                emailSB.Append("You can also respond to this comment by clicking the following link: ");
                emailSB.Append("<br />");
                emailSB.AppendFormat("<a href=\"{0}\">{1}</a>", replyLink, replyLink);
            }

            emailSB.Append("</p>");
            emailSB.Append("</div>");
            emailSB.AppendLine("</body>");
            emailSB.AppendLine("</html>");
            source = emailSB.ToString();

            // The recipient address is passed as given here, unlike the activation mail, which
            // lowercases it.
            TrySendEmail(mMailSender, emailAddress, subject, source);
        }

        /// <summary>
        /// Preferred path for new-comment notices, driven by the notification text stored for this
        /// help-system key. If the stored body or subject is missing or empty, it defers entirely
        /// to SendNewCommentNotification with the same arguments and returns. TryGetValue yields
        /// null for a missing key, so the IsNullOrEmpty check covers both absence and blank
        /// entries.
        /// </summary>
        private void SendNewCommentNotificationFromTemplate(string tid, string emailAddress, string liveHelpKey,
                                                 string topicPath, string topicTitle, CommentData commentData,
                                                 bool includeSetStatusLinks)
        {
            Dictionary<string, string> notifText = GetEmailNotification(liveHelpKey, EmailNotification.Comment);
            string emailBodyText = string.Empty;
            string emailSubjectLine = string.Empty;
            notifText.TryGetValue("EmailText", out emailBodyText);
            notifText.TryGetValue("EmailSubject", out emailSubjectLine);
            if (string.IsNullOrEmpty(emailBodyText) || string.IsNullOrEmpty(emailSubjectLine)) // fallback
            {
                SendNewCommentNotification(tid, emailAddress, liveHelpKey, topicPath, topicTitle, commentData,
                                           includeSetStatusLinks);
                return;
            }

            string helpSysName = GetHelpSystemName(liveHelpKey);

            StringBuilder emailBodyTextSB = new StringBuilder(emailBodyText);
            string source = "";

            // Subject tokens are filled with raw, unencoded values because the subject is not
            // HTML, and the result gets a fixed bracketed prefix. For example a subject "New
            // comment on |SUBJECT_TOPIC_TITLE|" with title "Setup" becomes "[...]: New comment on
            // Setup". A null topicTitle makes string.Replace delete the token.
            var subject = string.Format("[{0}]: {1}", "TorbeTra Pulse",
                                        emailSubjectLine.Replace("|SUBJECT_TOPIC_TITLE|", topicTitle).Replace(
                                            "|SUBJECT_HELP_SYSTEM_NAME|", helpSysName != null ? helpSysName : string.Empty));
            // The help system name is inserted without HTML encoding, while every comment field
            // below is encoded, so the name appears in the body exactly as stored.
            emailBodyTextSB.Replace("|HELP_SYSTEM_NAME|", helpSysName != null ? helpSysName : string.Empty);
            emailBodyTextSB.Replace("|COMMENT_USERNAME|", HttpUtility.HtmlEncode(commentData.Username));
            emailBodyTextSB.Replace("|COMMENT_DATE|", HttpUtility.HtmlEncode(commentData.Timestamp.ToString()));
            emailBodyTextSB.Replace("|COMMENT_SUBJECT|", HttpUtility.HtmlEncode(commentData.Subject));
            emailBodyTextSB.Replace("|COMMENT_TOPIC|", HttpUtility.HtmlEncode(topicPath));
            emailBodyTextSB.Replace("|COMMENT_TOPIC_TITLE|", HttpUtility.HtmlEncode(topicTitle));
            emailBodyTextSB.Replace("|COMMENT_TEXT|", HttpUtility.HtmlEncode(commentData.Comment));

            // The parent tokens are filled only for replies. Otherwise RemoveNode is asked to drop
            // the <p id="parent"> element and its result replaces the builder. Parent tokens
            // placed outside that paragraph are left unreplaced for top-level comments, so stored
            // texts must keep them inside it.
            if (commentData.ParentCommentID != Guid.Empty)
            {
                var parentCommentData = GetCommentData(commentData.ParentCommentID);
                emailBodyTextSB.Replace("|PARENT_COMMENT_USERNAME|", HttpUtility.HtmlEncode(parentCommentData.Username));
                emailBodyTextSB.Replace("|PARENT_COMMENT_DATE|", HttpUtility.HtmlEncode(parentCommentData.Timestamp.ToString()));
                emailBodyTextSB.Replace("|PARENT_COMMENT_SUBJECT|", HttpUtility.HtmlEncode(parentCommentData.Subject));
                emailBodyTextSB.Replace("|PARENT_COMMENT_TOPIC|", HttpUtility.HtmlEncode(topicPath));
                emailBodyTextSB.Replace("|PARENT_COMMENT_TOPIC_TITLE|", HttpUtility.HtmlEncode(topicTitle));
                emailBodyTextSB.Replace("|PARENT_COMMENT_TEXT|", HttpUtility.HtmlEncode(parentCommentData.Comment));
            }
            else
            {
                emailBodyTextSB = RemoveNode(emailBodyTextSB, "p", "id", "parent"); // Remove the paragraph entirely
            }

            // The profile is looked up once and used twice: here to decide whether the "reply"
            // paragraph goes, and below to fill |REPLY_LINK|, so the two decisions always agree.
            var userProfile = GetUserProfile(emailAddress);
            if (userProfile == null)
            {
                emailBodyTextSB = RemoveNode(emailBodyTextSB, "p", "id", "reply");
            }

            // Note that initially we don't know whether an SSL certificate is installed for the domain that hosts pulse, so we create two versions
            // of the conculded website's URL - one prefaced with https:// and one with http://
            // Then we test to see if an SSL website is available for that domain. If it is, then we use
            // the https version. If not, we use the http version.
            IUrl emailWebsite = null;
            if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                // The url has been explicitly configured with an https address, so we use that
            {
                emailWebsite = mEmailWebsite;
            }
            else
            {
                emailWebsite = new Url("https:" + mEmailWebsite.ToNoScheme());
                if (!mIsTorbeTraFeedbackServer) // Don't check for PSV and TorbeTra-hosted sites because they're assumed to be https
                {
                    try
                    {
                        var httpRequest = WebRequest.Create(emailWebsite.ToString()) as HttpWebRequest;
                        HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                        httpResponse.Close();
                    }
                    catch (System.Net.WebException ex) // If this occurs, then we're not using https
                    {
                        emailWebsite = new Url("http:" + mEmailWebsite.ToNoScheme());
                    }
                }
            }

            // Without moderation rights the <p id="status"> paragraph is dropped instead of
            // filling |ACCEPT_LINK|, |HIDE_LINK| and |DISCARD_LINK|. This keeps dead moderation
            // links out of the mail.
            if (includeSetStatusLinks)
            {
                string setStatusLinkSansAction = String.Format("{0}?LiveHelpKey={1}&CommentID={2}",
                                                               emailWebsite.AddFile("SetCommentStatus.aspx").ToString(),
                                                               TELTATRO.CoreKit.StringHelpers.EscapeDataString(liveHelpKey),
                                                               commentData.CommentID);
                var acceptLink = String.Format("{0}&Action={1}", setStatusLinkSansAction, (byte)CommentStatus.Visible);
                var hideLink = String.Format("{0}&Action={1}", setStatusLinkSansAction, (byte)CommentStatus.Hidden);
                var discardLink = String.Format("{0}&Action={1}", setStatusLinkSansAction, (byte)CommentStatus.Discarded);

                emailBodyTextSB.Replace("|ACCEPT_LINK|", acceptLink);
                emailBodyTextSB.Replace("|HIDE_LINK|", hideLink);
                emailBodyTextSB.Replace("|DISCARD_LINK|", discardLink);
            }
            else
            {
                emailBodyTextSB = RemoveNode(emailBodyTextSB, "p", "id", "status");
            }

            // Fills the reply link that survived the earlier RemoveNode step; the query layout
            // matches the code-built fallback body.
            if (userProfile != null)
            {
                var replyLink = String.Format("{0}?Topic={1}&CommentID={2}&UserID={3}",
                                              emailWebsite.AddFile("ReplyComment.aspx").ToString(),
                                              TELTATRO.CoreKit.StringHelpers.EscapeDataString(tid),
                                              commentData.CommentID,
                                              TELTATRO.CoreKit.StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
                emailBodyTextSB.Replace("|REPLY_LINK|", replyLink);
            }

            source = emailBodyTextSB.ToString();

            TrySendEmail(mMailSender, emailAddress, subject, source);
        }


        /// <summary>
        /// Loads the TopicRated.htm resource as an XmlDocument, so that page must be well-formed
        /// XML. It sets the text of elements found by id and sends the serialized document as the
        /// body. Setting InnerText stores plain text, and OuterXml escapes characters such as
        /// '&lt;' and '&amp;' on output, so titles and paths cannot inject markup.
        /// </summary>
        private void SendTopicRatedNotification(string liveHelpKey, string[] emailAddresses, string topicPath, string topicTitle,
                                                int rating, double averageRating, DateTime timestamp)
        {
            string helpSysName = GetHelpSystemName(liveHelpKey);

            var subject = String.Empty;
            var xml = new XmlDocument();
            XmlDocumentWrapper.Load(xml, new Url("resources:NotificationEmails/TopicRated.htm"));

            if (!String.IsNullOrEmpty(helpSysName))
            {
                // The HelpSystem element is rewritten only when a name exists. Otherwise it keeps
                // whatever text the resource page holds, and the subject drops the name prefix.
                XmlNode helpSystemNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "HelpSystem");
                helpSystemNode.InnerText = helpSysName;
                subject = string.Format("{0}: {1}", helpSysName, "Pulse Topic Rated");
            }
            else
            {
                subject = "Pulse Topic Rated";
            }

            // The lookup result is dereferenced at once, so the resource must contain elements
            // with ids TopicTitle, TopicPath, TopicRating, AverageRating and Timestamp.
            XmlNode topicTitleNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "TopicTitle");
            topicTitleNode.InnerText = topicTitle;
            XmlNode topicPathNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "TopicPath");
            topicPathNode.InnerText = topicPath;
            XmlNode ratingNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "TopicRating");
            ratingNode.InnerText = rating.ToString();
            XmlNode avgRatingNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "AverageRating");
            // ToString uses the server's current culture, so an average of 3.5 can be written as
            // "3,5" under a culture with comma decimals. The same applies to the timestamp format.
            avgRatingNode.InnerText = averageRating.ToString();
            XmlNode timestampNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "Timestamp");
            timestampNode.InnerText = timestamp.ToString();

            // One message goes to the whole address array through the array overload of
            // TrySendEmail.
            TrySendEmail(mMailSender, emailAddresses, subject, xml.OuterXml);
        }

        /// <summary>
        /// Same fill-by-id pattern as the rating report, using SearchNoResults.htm. The resource
        /// must hold elements with ids SearchQuery and Timestamp, plus HelpSystem when a name
        /// exists.
        /// </summary>
        private void SendSearchNoResultsNotification(string liveHelpKey, string[] emailAddresses, string searchQuery,
                                                     DateTime timestamp)
        {
            string helpSysName = GetHelpSystemName(liveHelpKey);


            var subject = String.Empty;
            var xml = new XmlDocument();
            XmlDocumentWrapper.Load(xml, new Url("resources:NotificationEmails/SearchNoResults.htm"));

            if (!String.IsNullOrEmpty(helpSysName))
            {
                XmlNode helpSystemNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "HelpSystem");
                helpSystemNode.InnerText = helpSysName;
                subject = string.Format("{0}: {1}", helpSysName, "Pulse Search Yielded No Results");
            }
            else
            {
                subject = "Pulse Search Yielded No Results";
            }

            XmlNode queryNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "SearchQuery");
            // The raw query text is set as element text, so it is escaped on serialization and
            // shown exactly as the user typed it.
            queryNode.InnerText = searchQuery;
            XmlNode timestampNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "Timestamp");
            timestampNode.InnerText = timestamp.ToString();


            TrySendEmail(mMailSender, emailAddresses, subject, xml.OuterXml);
        }

        /// <summary>
        /// Same fill-by-id pattern again, with CshCall.htm. The resource must hold TopicTitle,
        /// TopicPath, CSHID and Timestamp elements, and HelpSystem when a help system name is
        /// found.
        /// </summary>
        private void SendCshCallNotification(string liveHelpKey, string[] emailAddresses, string topicPath,
                                             string topicTitle, string cshID, DateTime timestamp)
        {
            string helpSysName = GetHelpSystemName(liveHelpKey);


            var subject = String.Empty;
            var xml = new XmlDocument();
            XmlDocumentWrapper.Load(xml, new Url("resources:NotificationEmails/CshCall.htm"));
            if (!String.IsNullOrEmpty(helpSysName))
            {
                XmlNode helpSystemNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "HelpSystem");
                helpSystemNode.InnerText = helpSysName;
                subject = string.Format("{0}: {1}", helpSysName, "Pulse CSH Call");
            }
            else
            {
                subject = "Pulse CSH Call";
            }

            XmlNode topicTitleNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "TopicTitle");
            topicTitleNode.InnerText = topicTitle;
            XmlNode topicPathNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "TopicPath");
            topicPathNode.InnerText = topicPath;
            XmlNode cshIDNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "CSHID");
            cshIDNode.InnerText = cshID;
            XmlNode timestampNode = XmlNodeWrapper.LookupDecendantWithId(xml.DocumentElement, "Timestamp");
            timestampNode.InnerText = timestamp.ToString();


            TrySendEmail(mMailSender, emailAddresses, subject, xml.OuterXml);
        }

        /// <summary>
        /// Code-built reply notice, used as the fallback of
        /// SendReplyCommentNotificationFromTemplate. It uses a fixed subject and the same scheme
        /// choice as the other methods. The probe runs only when the recipient has a user profile,
        /// since the unsubscribe link is the only URL built here.
        /// </summary>
        private void SendReplyCommentNotification(string emailAddress, string topicTitle, string username,
                                                  DateTime timestamp, string subject, string comment,
                                                  CommentData parentCommentData)
        {
            string source = "";

            const string emailSubjectLine = "[TorbeTra Pulse]: You have received a reply to your comment";

            StringBuilder emailBodyTextSB = new StringBuilder();
            emailBodyTextSB.AppendLine("<html>");
            emailBodyTextSB.AppendLine("<body>");
            emailBodyTextSB.Append("<div style='font-family: Verdana; font-size: 12px;'>");
            emailBodyTextSB.Append("<p>");
            emailBodyTextSB.Append(S.Get(57, "You have received a reply to your comment."));
            emailBodyTextSB.Append("</p>");

            emailBodyTextSB.Append("<p>");
            // Do they have a UserProfile?
            var userProfile = GetUserProfile(emailAddress);
            if (userProfile != null)
            {
                emailBodyTextSB.Append("If you do not want to receive notifications of replies to your comments, please click here:");
                emailBodyTextSB.Append("<br />");
                // Note that initially we don't know whether an SSL certificate is installed for the domain that hosts pulse, so we create two versions
                // of the conculded website's URL - one prefaced with https:// and one with http://
                // Then we test to see if an SSL website is available for that domain. If it is, then we use
                // the https version. If not, we use the http version.
                IUrl emailWebsite = null;
                if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                    // The url has been explicitly configured with an https address, so we use that
                {
                    emailWebsite = mEmailWebsite;
                }
                else
                {
                    emailWebsite = new Url("https:" + mEmailWebsite.ToNoScheme());
                    if (!mIsTorbeTraFeedbackServer) // Don't check for PSV and TorbeTra-hosted sites because they're assumed to be https
                    {
                        try
                        {
                            var httpRequest = WebRequest.Create(emailWebsite.ToString()) as HttpWebRequest;
                            HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                            httpResponse.Close();
                        }
                        catch (System.Net.WebException ex) // If this occurs, then we're not using https
                        {
                            emailWebsite = new Url("http:" + mEmailWebsite.ToNoScheme());
                        }
                    }
                }

                // The IUrl from AddFile is formatted through its ToString. The profile's "Guid"
                // item is escaped, giving for example ...Unsubscribe.aspx?Guid=<escaped guid>.
                var unsubscribeLink = String.Format("{0}?Guid={1}", emailWebsite.AddFile("Unsubscribe.aspx"),
                                                    TELTATRO.CoreKit.StringHelpers.EscapeDataString(
                                                        userProfile.GetItem("Guid")));
                emailBodyTextSB.AppendFormat("<a href=\"{0}\">{1}</a>", unsubscribeLink, "Unsubscribe");
            }
            else
            {
                // Recipients without a profile get instructions text instead of a link, so the
                // paragraph is never empty.
                emailBodyTextSB.Append(S.Get(58, "To change your notification preferences, open the Help system and click the \"Edit User Profile\" button."));
            }

            emailBodyTextSB.Append("</p>");

            // The Topic line shows topicTitle, not a topic path; this method receives no path.
            emailBodyTextSB.Append("<p>");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(12, "Username"),
                                         HttpUtility.HtmlEncode(username));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(13, "Date"),
                                         HttpUtility.HtmlEncode(timestamp.ToString()));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(14, "Subject"),
                                         HttpUtility.HtmlEncode(subject));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(15, "Topic"),
                                         HttpUtility.HtmlEncode(topicTitle));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(16, "Comment"),
                                         HttpUtility.HtmlEncode(comment));
            emailBodyTextSB.Append("</p>");

            // parentCommentData is dereferenced without a check, so callers must always pass the
            // comment being replied to.
            emailBodyTextSB.Append("<p>");
            emailBodyTextSB.Append(S.Get(64, "This was sent in response to the following comment which you left:"));
            emailBodyTextSB.Append("</p>");
            emailBodyTextSB.Append("<p>");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(12, "Username"),
                                         HttpUtility.HtmlEncode(parentCommentData.Username));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(13, "Date"),
                                         HttpUtility.HtmlEncode(parentCommentData.Timestamp.ToString()));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(14, "Subject"),
                                         HttpUtility.HtmlEncode(parentCommentData.Subject));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(15, "Topic"),
                                         HttpUtility.HtmlEncode(topicTitle));
            emailBodyTextSB.Append("<br />");
            emailBodyTextSB.AppendFormat("{0}: {1}", S.Get(16, "Comment"),
                                         HttpUtility.HtmlEncode(parentCommentData.Comment));
            emailBodyTextSB.Append("</p>");
            emailBodyTextSB.Append("</div>");
            emailBodyTextSB.AppendLine("</body>");
            emailBodyTextSB.AppendLine("</html>");
            source = emailBodyTextSB.ToString();

            TrySendEmail(mMailSender, emailAddress, emailSubjectLine, source);
        }

        /// <summary>
        /// Template-driven reply notice, keyed by the help-system key. On a missing or empty body
        /// or subject it falls back to the code-built version, which takes neither tid, liveHelpKey
        /// nor commentID, so that mail has no reply link.
        /// </summary>
        private void SendReplyCommentNotificationFromTemplate(string tid, string liveHelpKey, string topicTitle,
                                                   string emailAddress, string username, DateTime timestamp,
                                                   string subject, string comment, Guid commentID,
                                                   CommentData parentCommentData)
        {
            Dictionary<string, string> notifText = GetEmailNotification(liveHelpKey, EmailNotification.Reply);
            string emailBodyText = string.Empty;
            string emailSubjectLine = string.Empty;
            notifText.TryGetValue("EmailText", out emailBodyText);
            notifText.TryGetValue("EmailSubject", out emailSubjectLine);
            if (string.IsNullOrEmpty(emailBodyText) || string.IsNullOrEmpty(emailSubjectLine)) // fallback
            {
                SendReplyCommentNotification(emailAddress, topicTitle, username, timestamp, subject, comment,
                                             parentCommentData);
                return;
            }

            string helpSysName = GetHelpSystemName(liveHelpKey);

            StringBuilder emailBodyTextSB = new StringBuilder(emailBodyText);
            string source = "";

            // Named subject_ to keep it apart from the subject parameter, which is the reply's own
            // subject field and fills |COMMENT_SUBJECT| below.
            var subject_ = string.Format("[{0}]: {1}", "TorbeTra Pulse",
                                         emailSubjectLine.Replace("|SUBJECT_TOPIC_TITLE|", topicTitle).Replace(
                                             "|SUBJECT_HELP_SYSTEM_NAME|",
                                             helpSysName != null ? helpSysName : string.Empty));
            emailBodyTextSB.Replace("|HELP_SYSTEM_NAME|", helpSysName != null ? helpSysName : string.Empty);
            // Link paragraphs depend on the recipient's profile. With a profile, |REPLY_LINK| is
            // filled when tid is non-empty, otherwise the "reply" paragraph is dropped, and
            // |UNSUBSCRIBE_LINK| is filled in either case. Without a profile, the "links" and
            // "reply" paragraphs are both passed to RemoveNode.
            var userProfile = GetUserProfile(emailAddress);
            if (userProfile != null)
            {
                // Note that initially we don't know whether an SSL certificate is installed for the domain that hosts pulse, so we create two versions
                // of the conculded website's URL - one prefaced with https:// and one with http://
                // Then we test to see if an SSL website is available for that domain. If it is, then we use
                // the https version. If not, we use the http version.
                IUrl emailWebsite = null;
                if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                    // The url has been explicitly configured with an https address, so we use that
                {
                    emailWebsite = mEmailWebsite;
                }
                else
                {
                    emailWebsite = new Url("https:" + mEmailWebsite.ToNoScheme());
                    if (!mIsTorbeTraFeedbackServer) // Don't check for PSV and TorbeTra-hosted sites because they're assumed to be https
                    {
                        try
                        {
                            var httpRequest = WebRequest.Create(emailWebsite.ToString()) as HttpWebRequest;
                            HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse();
                            httpResponse.Close();
                        }
                        catch (System.Net.WebException ex) // If this occurs, then we're not using https
                        {
                            emailWebsite = new Url("http:" + mEmailWebsite.ToNoScheme());
                        }
                    }
                }

                // A reply link needs a topic id to point at, so an empty tid removes the reply
                // paragraph instead of producing a link with an empty Topic value.
                if (!string.IsNullOrEmpty(tid))
                {
                    var replyLink = String.Format("{0}?Topic={1}&CommentID={2}&UserID={3}",
                                                  emailWebsite.AddFile("ReplyComment.aspx").ToString(),
                                                  TELTATRO.CoreKit.StringHelpers.EscapeDataString(tid), commentID,
                                                  TELTATRO.CoreKit.StringHelpers.EscapeDataString(
                                                      userProfile.GetItem("Guid")));
                    emailBodyTextSB.Replace("|REPLY_LINK|", replyLink);
                }
                else
                {
                    emailBodyTextSB = RemoveNode(emailBodyTextSB, "p", "id", "reply");
                }

                var unsubscribeLink = String.Format("{0}?Guid={1}", emailWebsite.AddFile("Unsubscribe.aspx"),
                                                    TELTATRO.CoreKit.StringHelpers.EscapeDataString(
                                                        userProfile.GetItem("Guid")));
                emailBodyTextSB.Replace("|UNSUBSCRIBE_LINK|", unsubscribeLink);
            }
            else
            {
                emailBodyTextSB = RemoveNode(emailBodyTextSB, "p", "id", "links"); // Remove the paragraph entirely
                emailBodyTextSB = RemoveNode(emailBodyTextSB, "p", "id", "reply"); // Remove the paragraph entirely
            }

            // Comment tokens are filled after the paragraph removals and are HTML-encoded. This
            // reply text has no |COMMENT_TOPIC| token, unlike the new-comment text, because no
            // topic path is passed in.
            emailBodyTextSB.Replace("|COMMENT_USERNAME|", HttpUtility.HtmlEncode(username));
            emailBodyTextSB.Replace("|COMMENT_DATE|", HttpUtility.HtmlEncode(timestamp.ToString()));
            emailBodyTextSB.Replace("|COMMENT_SUBJECT|", HttpUtility.HtmlEncode(subject));
            emailBodyTextSB.Replace("|COMMENT_TOPIC_TITLE|", HttpUtility.HtmlEncode(topicTitle));
            emailBodyTextSB.Replace("|COMMENT_TEXT|", HttpUtility.HtmlEncode(comment));

            // The parent tokens are replaced unconditionally, unlike the new-comment template, so
            // parentCommentData must not be null.
            emailBodyTextSB.Replace("|PARENT_COMMENT_USERNAME|", HttpUtility.HtmlEncode(parentCommentData.Username));
            emailBodyTextSB.Replace("|PARENT_COMMENT_DATE|",
                                    HttpUtility.HtmlEncode(parentCommentData.Timestamp.ToString()));
            emailBodyTextSB.Replace("|PARENT_COMMENT_SUBJECT|", HttpUtility.HtmlEncode(parentCommentData.Subject));
            emailBodyTextSB.Replace("|PARENT_COMMENT_TOPIC_TITLE|", HttpUtility.HtmlEncode(topicTitle));
            emailBodyTextSB.Replace("|PARENT_COMMENT_TEXT|", HttpUtility.HtmlEncode(parentCommentData.Comment));

            source = emailBodyTextSB.ToString();

            TrySendEmail(mMailSender, emailAddress, subject_, source);
        }

        #endregion


        #region Old webservice implementation for SOAP protocol

        #region Statics

        /// <summary>
        /// A static field, so one value is shared by every instance of the controller class.
        /// </summary>
        static LiveHelpServerController smCurrent;


        #endregion

        #region Member variables

        FeedbackServerWebSiteConfiguration mConfiguration;
        string mWebsite;
        string mServer;
        string mDatabase;
        string mUsername;
        string mPassword;

        /// <summary>
        /// Base address for every link these emails build. Its Scheme property decides whether the
        /// https probe runs, and AddFile appends the page names such as ReplyComment.aspx.
        /// </summary>
        IUrl mEmailWebsite;

        /// <summary>
        /// When set, the https form of mEmailWebsite is used without probing, and the fallback
        /// activation body gains its signature paragraphs.
        /// </summary>
        bool mIsTorbeTraFeedbackServer;

        string mPulseServer;

        string mMailUsername;
        string mMailPassword;

        #endregion

        #endregion
    }
}
