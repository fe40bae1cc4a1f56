using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyGeneratorKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.SqlKit;
using TELTATRO.WebServiceKit;
using TELTATRO.XmlKit;
using System.Xml;
using System.Net;
using System.Data.Common;

namespace TELTATRO.LiveHelpServerKit
{
    public partial class LiveHelpServerController : Controller
    {
		/// <summary>
		/// Default From address for every notification sent from this class; Initialize replaces it
		/// only when the configuration supplies a non-empty SmtpFromAddress.
		/// </summary>
		private string mMailSender = "PulseRegistration@pulse-mail.example";
		/// <summary>
		/// Default SMTP host name; Initialize replaces it only when the configuration supplies a
		/// non-empty SmtpServer.
		/// </summary>
		private string mMailHost = "localhost";
		/// <summary>
		/// -1 means the version has not been read yet; the Version property fills it from
		/// GetVersion on first access and returns the cached number afterwards.
		/// </summary>
		private int mVersion = -1;

        /// <summary>
        /// Lazily creates one shared instance through the parameterless constructor, so its
        /// settings come only from Initialize with a null website, unless IsTorbeTraMode
        /// substitutes a fixed one.
        /// </summary>
        public static LiveHelpServerController Current
        {
            get
            {
                if (smCurrent == null)
                {
                    smCurrent = new LiveHelpServerController();
                }
                return smCurrent;
            }
        }

		/// <summary>
		/// The cast to string selects the single-website overload, so this is the same as
		/// constructing with a null website.
		/// </summary>
		public LiveHelpServerController(): this((string)null)
		{
		}

		/// <summary>
		/// Initialize runs after the base constructor and loads the connection, mail and pulse
		/// settings from the website configuration.
		/// </summary>
		public LiveHelpServerController(string website) : base()
		{
			Initialize (website);
		}

		/// <summary>
		/// Same as the six-argument overload with a null website, so the configuration is read for
		/// the default website before the explicit values replace it.
		/// </summary>
		public LiveHelpServerController(string server, string database, string username, string password, IUrl emailWebsite): this(null, server, database, username, password, emailWebsite)
		{ 
		}

        /// <summary>
        /// this(website) runs Initialize first, so the explicit SQL values below overwrite the
        /// configured ones; the e-mail website is only replaced when one is given, otherwise the
        /// request-derived value from Initialize stays.
        /// </summary>
        public LiveHelpServerController(string website, string server, string database, string username, string password, IUrl emailWebsite)
            : this(website)
        {
            mServer = server;
            mDatabase = database;
            mUsername = username;
            mPassword = password;
			if (emailWebsite != null)
			{
				mEmailWebsite = emailWebsite;
			}
        }

		/// <summary>
		/// Fills the connection, SMTP and pulse fields from FeedbackServerWebSiteConfiguration;
		/// each optional configuration value replaces the field's default only when it is
		/// non-empty, so blank settings keep the defaults.
		/// </summary>
		private void Initialize(string website)
		{
			// In this mode the website argument is ignored and a fixed website name is always
			// used.
			if (GlobalVariables.IsTorbeTraMode)
			{
				website = "LiveHelp";
            }
			mWebsite = website;
			mConfiguration = new FeedbackServerWebSiteConfiguration(mWebsite, "/");
			mServer = mConfiguration.SQLServer;
			// Fallback database name used when the configuration leaves DatabaseName empty.
			mDatabase = "LiveHelp.lhdb";
			if (!string.IsNullOrEmpty(mConfiguration.DatabaseName))
			{
				mDatabase = mConfiguration.DatabaseName;
			}
			// A null SQLUsername makes ConnectionString switch to integrated security.
			mUsername = mConfiguration.SQLUsername;
			mPassword = mConfiguration.SQLPassword;
			if (!string.IsNullOrEmpty(mConfiguration.SmtpServer))
			{
				mMailHost = mConfiguration.SmtpServer;
			}
			if (!string.IsNullOrEmpty(mConfiguration.SmtpUserName))
			{
				mMailUsername = mConfiguration.SmtpUserName;
			}
			if (!string.IsNullOrEmpty(mConfiguration.SmtpPassword))
			{
				mMailPassword = mConfiguration.SmtpPassword;
			}
			if (!string.IsNullOrEmpty(mConfiguration.SmtpFromAddress))
			{
				mMailSender = mConfiguration.SmtpFromAddress;
			}
			if (!string.IsNullOrEmpty(mConfiguration.PulseServer))
			{
				mPulseServer = mConfiguration.PulseServer;
			}
			// Only when a web application context exists is the e-mail website taken from the
			// current request's folder; otherwise this step leaves mEmailWebsite unchanged.
			if (WebApplication.Shared != null)
			{
				mEmailWebsite = WebApplication.Shared.RequestUrl.ToFolder();
			}
			// Read by the notification methods to decide whether to probe HTTPS before building
			// unsubscribe and reply links.
			mIsTorbeTraFeedbackServer = mConfiguration.IsTorbeTraMode;
		}

		 /// <summary>
		 /// Returns true when the configuration shows an unexpired trial (in trial with TrialStatus
		 /// false) or a subscription with a valid key that is activated; otherwise it returns
		 /// ActivationStatus. Because flag2 already requires ActivationStatus, the result equals
		 /// flag OR ActivationStatus: e.g. not in trial and not a subscription with
		 /// ActivationStatus true gives true, and in trial with TrialStatus true and
		 /// ActivationStatus false gives false.
		 /// </summary>
		 public bool GetPulseServerActivated()
		 {
		 	XmlDocument document = this.GetPulseConfiguration();
		 	PulseConfigurationWrapper wrapper = new PulseConfigurationWrapper(document);
		 	bool flag = wrapper.IsInTrial && !wrapper.TrialStatus;
		 	bool flag2 = (wrapper.IsSubscriptionType && wrapper.SubscriptionKeyStatus) && wrapper.ActivationStatus;
		 	bool activationStatus = wrapper.ActivationStatus;
		 	if (!flag && !flag2)
		 	{
		 		return activationStatus;
		 	}
		 	return true;
		 }

         /// <summary>
         /// An empty Guid from the credential lookup means the login failed (error code 1); a login
         /// that is in the customer group but not in the admin group is refused (error code 2). Any
         /// other login gets the community list, with AllowManagement set to whether it is an
         /// admin.
         /// </summary>
         public XmlDocument GetCommunitiesLogin(string username, string password)
         {
             Guid loginId = PulseDatabaseController.Shared.GetLoginAccountCredentials(username, password);
             if (loginId == Guid.Empty)
             {
                 throw new LiveHelpServerException("LiveHelpServer Error Code 1");
             }
             bool isAdmin = PulseDatabaseController.Shared.IsLoginInAdminGroup(loginId);
             // Admin membership is checked first, so a login in both the admin and customer groups
             // is let through.
             if (!isAdmin && PulseDatabaseController.Shared.IsLoginInCustomerGroup(loginId))
             {
                 throw new LiveHelpServerException("LiveHelpServer Error Code 2");
             }
             // get our list
             var communities = GetPulseCommunities();
             XmlNodeWrapper.SetAttribute(communities.DocumentElement, "AllowManagement", isAdmin);
             return communities;
         }
 
         /// <summary>
         /// Builds a &lt;Communities&gt; document with one Community element per help system,
         /// carrying its display name and LiveHelpKey, ordered by name; with no help systems the
         /// root is returned empty.
         /// </summary>
         private XmlDocument GetPulseCommunities()
         {
             XmlDocument xml = new XmlDocument();
             xml.InnerXml = "<Communities />";
             XmlNode root = xml.DocumentElement;
 
             Dictionary<string, FeedbackHelpSystem> helpSystems = this.GetHelpSystems();
             List<Tuple<string, string>> helpSystemsList = new List<Tuple<string, string>>();
             string helpSystemName, helpSystemLiveHelpKey;
             foreach (KeyValuePair<string, FeedbackHelpSystem> item in helpSystems)
             {
                 // A help system with no stored name is listed under the default name generated
                 // from its LiveHelpID.
                 helpSystemName = (string.IsNullOrEmpty(item.Value.HelpSystemName)) ? FeedbackHelpSystem.GetDefaultSystemName(item.Value.LiveHelpID.ToString()) : item.Value.HelpSystemName;
                 helpSystemLiveHelpKey = item.Value.LiveHelpKey;
                 helpSystemsList.Add(new Tuple<string, string>(helpSystemName, helpSystemLiveHelpKey));
             }
 
             // Orders by display name using culture-sensitive string comparison; List.Sort is not
             // stable, so systems with equal names have no fixed relative order.
             helpSystemsList.Sort(new Comparison<Tuple<string, string>>((a, b) => { return a.Item1.CompareTo(b.Item1); }));
 
             XmlNode systemNode;
             foreach (Tuple<string, string> item in helpSystemsList)
             {
                 systemNode = root.AddChild("Community");
                 systemNode.SetAttributeString("Name", item.Item1);
                 systemNode.SetAttributeString("Key", item.Item2);
             }
 
             return xml;
         }
 
         /// <summary>
         /// Validates the name, creates a new key, reserves a ProjectSetup row for it and names
         /// that row, then creates the matching pulse help system and writes its feed id back to
         /// the row. The row id must exist before the FeedbackHelpSystem is built, because the
         /// pulse system is created from it.
         /// </summary>
         public XmlDocument AddCommunity(string communityName)
         {
             if (string.IsNullOrEmpty(communityName))
             {
                throw new LiveHelpServerException("The community name provided is empty. Please enter a community name.");
             }
             // The uniqueness check runs before any key or row is created, so a rejected name
             // leaves nothing behind.
             if (PulseDatabaseController.Shared.DoesSystemNameExist(communityName))
             {
                 throw new LiveHelpServerException(string.Format("A system with the name '{0}' already exists. Please enter a unique name.", communityName));
             }
             string key = GenerateLiveHelpKey();
             int id = AcquireProjectSetupID(key);
             Dictionary<string, object> values = new Dictionary<string, object>();
             values.Add("HelpSystemName", communityName);
             Dictionary<string, object> where = new Dictionary<string, object>();
             where.Add("ID", id);
             // Only the row whose ID matches the newly acquired id gets the name.
             SqlHelpers.SqlUpdate(ConnectionString, "ProjectSetup", values, null, "ID = @ID", where);
             FeedbackHelpSystem helpSystem = new FeedbackHelpSystem();
             helpSystem.HelpSystemName = communityName;
             helpSystem.LiveHelpKey = key;
             helpSystem.LiveHelpID = id;
             PulseHelpSystem pulseSystem = PulseDatabaseController.CreatePulseHelpSystem(helpSystem);
             // Links the ProjectSetup row to the feed just created so later deletes and renames
             // can find the pulse account through PulseFeedID.
             UpdateProjectSetupPulseFeed(key, pulseSystem.FeedID);
             return GetPulseCommunities();
         }
 
         /// <summary>
         /// An unknown key throws; otherwise the system is removed and the refreshed list is
         /// returned.
         /// </summary>
         public XmlDocument DeleteCommunity(string liveHelpKey)
         {
             FeedbackHelpSystem system = GetHelpSystem(liveHelpKey);
             if (system == null)
             {
                 throw new LiveHelpServerException("This community does not exist on the server.");
             }
             DeleteHelpSystem(system);
             return GetPulseCommunities();
         }

         /// <summary>
         /// A null list just returns the current communities; keys with no matching help system are
         /// skipped. The first delete that fails stops the loop with a wrapped message, and systems
         /// deleted before it stay deleted.
         /// </summary>
         public XmlDocument DeleteCommunities(List<string> communities)
         {
             if (communities == null)
             {
                 return GetPulseCommunities();
             }
             FeedbackHelpSystem system;
             foreach (string liveHelpKey in communities)
             {
                 system = GetHelpSystem(liveHelpKey);
                 if (system != null)
                 {
                     try
                     {
                         DeleteHelpSystem(system);
                     }
                     catch (Exception e)
                     {
                         throw new LiveHelpServerException(string.Format("Unable to delete community: {0}", e.Message));
                     }
                 }
             }
             return GetPulseCommunities();
         }


         /// <summary>
         /// Deletes the ProjectSetup row by key first; if a pulse feed is linked, it then deletes
         /// the page of every child feed and finally the account that owns the feed. A system with
         /// no PulseFeedID only loses its row.
         /// </summary>
         private void DeleteHelpSystem(FeedbackHelpSystem helpSystem)
         {
             Dictionary<string, object> values = new Dictionary<string, object>();
             values.Add("LiveHelpKey", helpSystem.LiveHelpKey);
             SqlHelpers.SqlDelete(ConnectionString, "ProjectSetup", null, "LiveHelpKey = @LiveHelpKey", values);
             if (helpSystem.PulseFeedID != null)
             {
                 List<Guid> feeds = PulseDatabaseController.Shared.ListFeedChildren(helpSystem.PulseFeedID.Value);
                 foreach (Guid feedId in feeds)
                 {
                     PulseDatabaseController.Shared.DeletePage(PulseDatabaseController.Shared.GetPageIDForFeed(feedId));
                 }
                 Guid accountId = PulseDatabaseController.Shared.GetAccountIdByFeedId(helpSystem.PulseFeedID.Value);
                 // An empty Guid means no account was found for the feed, so there is nothing more
                 // to delete.
                 if (accountId != Guid.Empty)
                 {
                    PulseDatabaseController.Shared.DeleteAccount(accountId);
                 }
             }
         }
 
         /// <summary>
         /// Validates the new name the same way as AddCommunity before looking up the key, renames
         /// the ProjectSetup row, and then, when a pulse account is found for the linked feed,
         /// renames that account, the feed and its primary filter. Renaming to the community's own
         /// current name is rejected by the existence check.
         /// </summary>
         public XmlDocument RenameCommunity(string liveHelpKey, string newName)
         {
             if (string.IsNullOrEmpty(newName))
             {
                throw new LiveHelpServerException("The community name provided is empty. Please enter a community name.");
             }
             if (PulseDatabaseController.Shared.DoesSystemNameExist(newName))
             {
                 throw new LiveHelpServerException(string.Format("A system with the name '{0}' already exists. Please enter a unique name.", newName));
             }
             FeedbackHelpSystem system = GetHelpSystem(liveHelpKey);
             if (system == null)
             {
                 throw new LiveHelpServerException("This community does not exist on the server.");
             }
             UpdateHelpSystemName(liveHelpKey, newName);
             // Without a linked feed, or without an account for it, only the ProjectSetup name
             // changes.
             if (system.PulseFeedID != null)
             {
                 Guid accountId = PulseDatabaseController.Shared.GetAccountIdByFeedId(system.PulseFeedID.Value);
                 if (accountId != Guid.Empty)
                 {
                    PulseDatabaseController.Shared.UpdateSystemName(accountId, newName);
                    PulseDatabaseController.Shared.UpdateFeedName(system.PulseFeedID.Value, newName);
                    Guid primaryFilterId = PulseDatabaseController.Shared.GetPrimaryFeedFilter(system.PulseFeedID.Value);
                    // An empty Guid means the feed has no primary filter, so no filter is renamed.
                    if (primaryFilterId != Guid.Empty)
                    {
                        PulseDatabaseController.Shared.UpdateFeedFilterName(primaryFilterId, newName);
                    }
                }
             }
             return GetPulseCommunities();
         }
 

		/// <summary>
		/// Builds and sends the fixed HTML notice for a new comment on a topic the recipient also
		/// commented on; it is the fallback used when no usable template exists. A recipient with a
		/// known profile gets an unsubscribe link, anyone else gets instructions to change
		/// preferences in the Help system.
		/// </summary>
		private void SendSameTopicCommentNotification(string emailAddress, string topicTitle, string username, DateTime timestamp, string subject, string comment)
		{
			string body = "";
			string subjectLine = "[TorbeTra Pulse]: A comment has been added to a topic";

			StringBuilder builder = new StringBuilder();
			builder.AppendLine("<html>");
			builder.AppendLine("<body>");
			builder.Append("<div style='font-family: Verdana; font-size: 12px;'>");
			builder.Append("<p>");
			builder.Append(S.Get(71, "A comment has been added to a topic."));
			builder.Append("</p>");
			builder.Append("<p>");

			// The profile is looked up by e-mail address; its Guid item identifies the user in the
			// unsubscribe link.
			UserProfile userProfile = GetUserProfile(emailAddress);
			if (userProfile != null)
			{
				builder.Append("If you do not want to receive notifications of replies to a comment you have commented "
					+ "on, please click here:");
				builder.Append("<br />");

				IUrl protocallyCorrectUrl = null;
				// An https e-mail website is used as is; otherwise the same address with the
				// scheme switched to https is tried, and unless mIsTorbeTraFeedbackServer is set a
				// test request is made, falling back to http when it throws a WebException. In
				// that mode https is used without any probe.
				if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
				{
					protocallyCorrectUrl = mEmailWebsite;
				}
				else
				{
					protocallyCorrectUrl = new Url("https:" + mEmailWebsite.ToNoScheme());
					if (!mIsTorbeTraFeedbackServer)
					{
						try
						{
							HttpWebRequest req = WebRequest.Create(protocallyCorrectUrl.ToString()) as HttpWebRequest;
							req.GetResponse().Close();
						}
						catch (WebException webEx)
						{
							protocallyCorrectUrl = new Url("http:" + mEmailWebsite.ToNoScheme());
						}
					}
				}
				// The profile Guid is escaped for use as a query-string value before being
				// appended to the Unsubscribe.aspx address.
				string link = string.Format("{0}?Guid={1}", protocallyCorrectUrl.AddFile("Unsubscribe.aspx"), StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
				builder.AppendFormat("<a href=\"{0}\">{1}</a>", link, "Unsubscribe");
			}
			else
			{
				builder.Append(S.Get(58, "To change your notification preferences, open the Help system and click the \"Edit User Profile\" button."));
			}

			builder.Append("</p>");
			builder.Append("<p>");
			// Every caller-supplied value is HTML-encoded before it is inserted, so markup in
			// usernames, subjects or comments is shown as text rather than rendered.
			builder.AppendFormat("{0}: {1}", S.Get(12, "Username"), HttpUtility.HtmlEncode(username));
			builder.Append("<br />");
			builder.AppendFormat("{0}: {1}", S.Get(13, "Date"), HttpUtility.HtmlEncode(timestamp.ToString()));
			builder.Append("<br />");
			builder.AppendFormat("{0}: {1}", S.Get(14, "Subject"), HttpUtility.HtmlEncode(subject));
			builder.Append("<br />");
            builder.Append("<br />");
            builder.AppendFormat("{0}: {1}", S.Get(15, "Topic"), HttpUtility.HtmlEncode(topicTitle));
			builder.Append("<br />");
            builder.AppendFormat("{0}: {1}", S.Get(16, "Comment"), HttpUtility.HtmlEncode(comment));
			builder.Append("</p>");
			builder.Append("</div>");
			builder.AppendLine("</body>");
			builder.AppendLine("</html>");
			body = builder.ToString();

            // TrySendEmail discards any mail exception, so a failed notification never reaches the
            // caller.
            TrySendEmail(mMailSender, emailAddress, subjectLine, body);
		}

        /// <summary>
        /// Loads the ReplyCommenter template for the help system and falls back to the fixed
        /// message when its body or subject is missing or empty. Placeholders are filled in order:
        /// subject and help system name, then the reply and unsubscribe links (or their paragraphs
        /// are removed), then the HTML-encoded comment fields.
        /// </summary>
        private void SendSameTopicCommentNotificationFromTemplate(string tid, string liveHelpKey, string topicTitle, string emailAddress, string username, DateTime timestamp, string subject, string comment, Guid commentID)
		{
            Dictionary<string, string> list = GetEmailNotification(liveHelpKey, EmailNotification.ReplyCommenter);
            string bodyHTML = string.Empty;
            string subjectLine = string.Empty;
            // TryGetValue sets the out value to null when the key is absent, so the IsNullOrEmpty
            // check below covers both missing and blank entries.
            list.TryGetValue("EmailText", out bodyHTML);
            list.TryGetValue("EmailSubject", out subjectLine);

            if (String.IsNullOrEmpty(bodyHTML) || String.IsNullOrEmpty(subjectLine))
            {
                SendSameTopicCommentNotification(emailAddress, topicTitle, username, timestamp, subject, comment);
                return;
            }

            string helpSystemName = GetHelpSystemName(liveHelpKey);

            StringBuilder builder = new StringBuilder(bodyHTML);
            string body = "";
            // Subject placeholders take the raw topic title and help system name without HTML
            // encoding, and the result is prefixed with a fixed bracketed label; e.g. a subject
            // "Reply on |SUBJECT_TOPIC_TITLE|" with topic "Setup" becomes "[label]: Reply on
            // Setup".
            string subjectLineFormat = String.Format("[{0}]: {1}", "TorbeTra Pulse", subjectLine.Replace("|SUBJECT_TOPIC_TITLE|", topicTitle).Replace("|SUBJECT_HELP_SYSTEM_NAME|", !String.IsNullOrEmpty(helpSystemName) ? helpSystemName : String.Empty));
            
            // The help system name goes into the body unencoded, unlike the comment fields below.
            builder.Replace("|HELP_SYSTEM_NAME|", !String.IsNullOrEmpty(helpSystemName) ? helpSystemName : String.Empty);

            UserProfile userProfile = GetUserProfile(emailAddress);
			if (userProfile != null)
			{
				IUrl protocallyCorrectUrl = null;
				if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
				{
					protocallyCorrectUrl = mEmailWebsite;
				}
				else
				{
					protocallyCorrectUrl = new Url("https:" + mEmailWebsite.ToNoScheme());
					if (!mIsTorbeTraFeedbackServer)
					{
						try
						{
							HttpWebRequest req = WebRequest.Create(protocallyCorrectUrl.ToString()) as HttpWebRequest;
							req.GetResponse().Close();
						}
						catch (WebException webEx)
						{
							protocallyCorrectUrl = new Url("http:" + mEmailWebsite.ToNoScheme());
						}
					}
				}

                string replyLink;
                // The reply link needs a topic id; without one the template paragraph with id
                // "reply" is removed instead of being left with an unfilled placeholder.
                if (!String.IsNullOrEmpty(tid))
                {
                    // Reply link carries the escaped topic id, the comment Guid and the escaped
                    // profile Guid as query values for ReplyComment.aspx.
                    replyLink = String.Format("{0}?Topic={1}&CommentID={2}&UserID={3}", protocallyCorrectUrl.AddFile("ReplyComment.aspx").ToString(), StringHelpers.EscapeDataString(tid), commentID, StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
                    builder.Replace("|REPLY_LINK|", replyLink);
                }
                else
                {
                    //remove node
                    builder = RemoveNode(builder, "p", "id", "reply");
                }
				string link = string.Format("{0}?Guid={1}", protocallyCorrectUrl.AddFile("Unsubscribe.aspx"), StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
                builder.Replace("|UNSUBSCRIBE_LINK|", link);
			}
			else
			{
                //remove node
                builder = RemoveNode(builder, "p", "id", "links");
                // With no profile there is no Guid for either link, so both the links paragraph
                // and the reply paragraph are removed.
                builder = RemoveNode(builder, "p", "id", "reply");
			}

            // The comment fields are replaced after any RemoveNode call, so the encoded text is
            // not parsed as XML; RemoveNode reserializes the whole template, so it must be
            // well-formed XML for removal to work.
            builder.Replace("|COMMENT_USERNAME|", HttpUtility.HtmlEncode(username));
            builder.Replace("|COMMENT_DATE|", HttpUtility.HtmlEncode(timestamp.ToString()));
            builder.Replace("|COMMENT_SUBJECT|", HttpUtility.HtmlEncode(subject));
            builder.Replace("|COMMENT_TOPIC_TITLE|", HttpUtility.HtmlEncode(topicTitle));
            builder.Replace("|COMMENT_TEXT|", HttpUtility.HtmlEncode(comment));

            body = builder.ToString();

            TrySendEmail(mMailSender, emailAddress, subjectLineFormat, body);
		}

		/// <summary>
		/// Fixed HTML notice for a new comment anywhere in a help system the recipient follows; the
		/// fallback when no help-system template is usable. Its structure and link logic match the
		/// topic notice, only the wording differs.
		/// </summary>
		private void SendSameHelpSystemCommentNotification(string emailAddress, string topicTitle, string username, DateTime timestamp, string subject, string comment)
		{
			string body = "";
			string subjectLine = "[TorbeTra Pulse]: A comment has been added to the Help system";

			StringBuilder builder = new StringBuilder();
			builder.AppendLine("<html>");
			builder.AppendLine("<body>");
			builder.Append("<div style='font-family: Verdana; font-size: 12px;'>");
			builder.Append("<p>");
			builder.Append(S.Get(79, "A comment has been added to the Help system."));
			builder.Append("</p>");
			builder.Append("<p>");

            UserProfile userProfile = GetUserProfile(emailAddress);
			if (userProfile != null)
			{
				builder.Append("If you do not want to receive notifications when comments are added to this help system, "
					+ "please click here:");
				builder.Append("<br />");

				IUrl protocallyCorrectUrl = null;
				if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
				{
					protocallyCorrectUrl = mEmailWebsite;
				}
				else
				{
					protocallyCorrectUrl = new Url("https:" + mEmailWebsite.ToNoScheme());
					if (!mIsTorbeTraFeedbackServer)
					{
						// Unfortunately, the only way to check if HTTPS is configured for IIS is by making a test HTTPS connection.
						try
						{
							HttpWebRequest req = WebRequest.Create(protocallyCorrectUrl.ToString()) as HttpWebRequest;
							req.GetResponse().Close();
						}
						catch (WebException webEx)
						{
							protocallyCorrectUrl = new Url("http:" + mEmailWebsite.ToNoScheme());
						}
					}
				}
				string link = string.Format("{0}?Guid={1}", protocallyCorrectUrl.AddFile("Unsubscribe.aspx"), StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
				builder.AppendFormat("<a href=\"{0}\">{1}</a>", link, "Unsubscribe");
			}
			else
			{
				builder.Append(S.Get(58, "To change your notification preferences, open the Help system and click the \"Edit User Profile\" button."));
			}

			builder.Append("</p>");
			builder.Append("<p>");
			builder.AppendFormat("{0}: {1}", S.Get(12, "Username"), HttpUtility.HtmlEncode(username));
			builder.Append("<br />");
			builder.AppendFormat("{0}: {1}", S.Get(13, "Date"), HttpUtility.HtmlEncode(timestamp.ToString()));
			builder.Append("<br />");
			builder.AppendFormat("{0}: {1}", S.Get(14, "Subject"), HttpUtility.HtmlEncode(subject));
			builder.Append("<br />");
            builder.Append("<br />");
            builder.AppendFormat("{0}: {1}", S.Get(15, "Topic"), HttpUtility.HtmlEncode(topicTitle));
			builder.Append("<br />");
            builder.AppendFormat("{0}: {1}", S.Get(16, "Comment"), HttpUtility.HtmlEncode(comment));
			builder.Append("</p>");
			builder.Append("</div>");
			builder.AppendLine("</body>");
			builder.AppendLine("</html>");
			body = builder.ToString();

            TrySendEmail(mMailSender, emailAddress, subjectLine, body);
		}

        /// <summary>
        /// Template version of the help-system notice, using the ReplyProject template and falling
        /// back to the fixed message when its body or subject is missing or empty; placeholder
        /// handling matches the topic template method.
        /// </summary>
        private void SendSameHelpSystemCommentNotificationFromTemplate(string tid, string liveHelpKey, string topicTitle, string emailAddress, string username, DateTime timestamp, string subject, string comment, Guid commentID)
		{
            Dictionary<string, string> list = GetEmailNotification(liveHelpKey, EmailNotification.ReplyProject);
            string bodyHTML = string.Empty;
            string subjectLine = string.Empty;
            list.TryGetValue("EmailText", out bodyHTML);
            list.TryGetValue("EmailSubject", out subjectLine);

            if (String.IsNullOrEmpty(bodyHTML) || String.IsNullOrEmpty(subjectLine))
            {
                SendSameHelpSystemCommentNotification(emailAddress, topicTitle, username, timestamp, subject, comment);
                return;
            }

            string helpSystemName = GetHelpSystemName(liveHelpKey);

            StringBuilder builder = new StringBuilder(bodyHTML);
            string body = "";
            string subjectLineFormat = String.Format("[{0}]: {1}", "TorbeTra Pulse", subjectLine.Replace("|SUBJECT_TOPIC_TITLE|", topicTitle).Replace("|SUBJECT_HELP_SYSTEM_NAME|", !String.IsNullOrEmpty(helpSystemName) ? helpSystemName : String.Empty));

            builder.Replace("|HELP_SYSTEM_NAME|", !String.IsNullOrEmpty(helpSystemName) ? helpSystemName : String.Empty);

            UserProfile userProfile = GetUserProfile(emailAddress);
			if (userProfile != null)
			{
				IUrl protocallyCorrectUrl = null;
				if (mEmailWebsite.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase))
				{
					protocallyCorrectUrl = mEmailWebsite;
				}
				else
				{
					protocallyCorrectUrl = new Url("https:" + mEmailWebsite.ToNoScheme());
					if (!mIsTorbeTraFeedbackServer)
					{
						try
						{
							HttpWebRequest req = WebRequest.Create(protocallyCorrectUrl.ToString()) as HttpWebRequest;
							req.GetResponse().Close();
						}
						catch (WebException webEx)
						{
							protocallyCorrectUrl = new Url("http:" + mEmailWebsite.ToNoScheme());
						}
					}
				}

                string replyLink;
                if (!String.IsNullOrEmpty(tid))
                {
                    replyLink = String.Format("{0}?Topic={1}&CommentID={2}&UserID={3}", protocallyCorrectUrl.AddFile("ReplyComment.aspx").ToString(), StringHelpers.EscapeDataString(tid), commentID, StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
                    builder.Replace("|REPLY_LINK|", replyLink);
                }
                else
                {
                    //remove node
                    builder = RemoveNode(builder, "p", "id", "reply");
                }
				string link = string.Format("{0}?Guid={1}", protocallyCorrectUrl.AddFile("Unsubscribe.aspx"), StringHelpers.EscapeDataString(userProfile.GetItem("Guid")));
                builder.Replace("|UNSUBSCRIBE_LINK|", link);
			}
			else
			{
                //remove node
                builder = RemoveNode(builder, "p", "id", "links");
                builder = RemoveNode(builder, "p", "id", "reply");
			}

            builder.Replace("|COMMENT_USERNAME|", HttpUtility.HtmlEncode(username));
            builder.Replace("|COMMENT_DATE|", HttpUtility.HtmlEncode(timestamp.ToString()));
            builder.Replace("|COMMENT_SUBJECT|", HttpUtility.HtmlEncode(subject));
            builder.Replace("|COMMENT_TOPIC_TITLE|", HttpUtility.HtmlEncode(topicTitle));
            builder.Replace("|COMMENT_TEXT|", HttpUtility.HtmlEncode(comment));

            body = builder.ToString();

            TrySendEmail(mMailSender, emailAddress, subjectLineFormat, body);
		}


        /// <summary>
        /// Sends to one address with the default SMTP settings and discards any exception.
        /// </summary>
        private void TrySendEmail(string fromAddress, string toAddress, string subject, string content)
        {
            try
            {
                SendEmail(fromAddress, toAddress, subject, content);
            }
            catch (Exception)
            {
                // Fail Silently
            }
        }

        /// <summary>
        /// Wraps the single address in a one-element list for the list overload.
        /// </summary>
        private void SendEmail(string fromAddress, string toAddress, string subject, string content)
        {
            List<string> toAddresses = new List<string>(1);
            toAddresses.Add(toAddress);

            SendEmail(fromAddress, toAddresses, subject, content);
        }

        /// <summary>
        /// Sends with the default SMTP settings (null server, username and password) and discards
        /// any exception.
        /// </summary>
        private void TrySendEmail(string fromAddress, IEnumerable<string> toAddresses, string subject, string content)
        {
            try
            {
                SendEmail(fromAddress, toAddresses, subject, content, null, null, null);
            }
            catch (Exception)
            {
                // Fail Silently
            }
        }

        /// <summary>
        /// Uses the default SMTP settings; exceptions propagate to the caller.
        /// </summary>
        private void SendEmail(string fromAddress, IEnumerable<string> toAddresses, string subject, string content)
        {
            SendEmail(fromAddress, toAddresses, subject, content, null, null, null);
        }

        /// <summary>
        /// Single-recipient form of the overload that takes explicit SMTP settings.
        /// </summary>
        private void SendEmail(string fromAddress, string toAddress, string subject, string content, string server, string username, string password)
        {
            List<string> toAddresses = new List<string>(1);
            toAddresses.Add(toAddress);

            SendEmail(fromAddress, toAddresses, subject, content, server, username, password);
        }

        /// <summary>
        /// Creates a client for the given or default settings, adds every non-empty recipient and
        /// sends the content as a UTF-8 HTML message; both the client and the message are disposed
        /// afterwards. If every address is null or empty the message has no recipients, and
        /// SmtpClient.Send throws InvalidOperationException.
        /// </summary>
        private void SendEmail(string fromAddress, IEnumerable<string> toAddresses, string subject, string content, string server, string username, string password)
        {
            using (SmtpClient smtpClient = CreateSmtpClient(server, username, password))
            {
                // MailAddress throws FormatException for a malformed sender, before any message is
                // built.
                MailAddress fromMailAddress = new MailAddress(fromAddress);

                using (MailMessage mailMessage = new MailMessage())
                {
                    mailMessage.From = fromMailAddress;
                    foreach (string toAddress in toAddresses)
                    {
                        if (!string.IsNullOrEmpty(toAddress))
                        {
                            mailMessage.To.Add(toAddress);
                        }
                    }

                    mailMessage.Body = content;
                    mailMessage.BodyEncoding = Encoding.UTF8;
                    mailMessage.IsBodyHtml = true;
                    mailMessage.Subject = subject;
                    mailMessage.SubjectEncoding = Encoding.UTF8;

                    smtpClient.Send(mailMessage);
                }
            }
        }

        private void TrySendEmail(string fromAddress, IEnumerable<string> toAddresses, string subject, string content, string server, string username, string password)
        {
            try
            {
                SendEmail(fromAddress, toAddresses, subject, content, server, username, password);
            }
            catch (Exception)
            {
                // Fail Silently
            }
        }

        /// <summary>
        /// SMTP settings come from a PulseEmailController built from the configured SQL settings,
        /// not from any values passed to the constructor. An explicit server overrides its host,
        /// but port and SSL always come from it; a null username uses its credentials, or the
        /// process's default network credentials when its username is empty, while a non-null
        /// username uses the given pair.
        /// </summary>
        private SmtpClient CreateSmtpClient(string server, string username, string password)
		{
	        PulseEmailController pec = new PulseEmailController(mConfiguration.SQLServer, mConfiguration.DatabaseName, mConfiguration.PulseDatabaseName, mConfiguration.SQLUsername, mConfiguration.SQLPassword);
	        SmtpClient smtpClient = new SmtpClient(server ?? pec.SmtpServer, pec.SmtpPort);
	        smtpClient.EnableSsl = pec.EnableSSl;
	        NetworkCredential networkCredential = null;
			if (username == null)
	        {
	        	string uname = pec.SmtpUsername;
	        	string pass = pec.SmtpPassword;

	        	if (string.IsNullOrEmpty(uname))
	        	{
	        		networkCredential = CredentialCache.DefaultNetworkCredentials;
	        	}
	        	else
	        	{
	        		networkCredential = new NetworkCredential(uname, pass);
	        	}
	        }
	        else
	        {
	       		networkCredential = new NetworkCredential(username, password);
	        }
			smtpClient.Credentials = networkCredential;
			return smtpClient;
		}

		/// <summary>
		/// Parses the template as XML, removes every descendant of the root's &lt;body&gt; child
		/// that has the given tag and attribute value, and returns the reserialized text; e.g. tag
		/// "p", attribute "id", value "reply" removes a &lt;p id="reply"&gt; paragraph. A parse
		/// failure throws before the try block, while failures during lookup or removal are ignored
		/// and the document is returned as parsed.
		/// </summary>
		private StringBuilder RemoveNode(StringBuilder builder, string tag, string attribute, string attributeValue)
		{
			var xmlDoc = new XmlDocument();
			// A null resolver stops the parser from fetching external DTDs or entities referenced
			// by the template.
			xmlDoc.XmlResolver = null;
			xmlDoc.InnerXml = builder.ToString();

			try
			{
				var bodyNode = xmlDoc.DocumentElement.LookupChild("body");
				if (bodyNode != null)
				{
					var nodes = bodyNode.LookupDescendantsWithAttribute(tag, attribute, attributeValue);
					foreach (XmlNode node in nodes)
					{
						node.ParentNode.RemoveChild(node);
					}
				}
			}
			catch { }

			// The result is the reserialized XML, so formatting may differ from the original
			// template even when nothing was removed.
			return new StringBuilder(xmlDoc.InnerXml);
		}

        /*
         * Logging
         */

        protected void LogLine(string format, params object[] args)
        {
            // The format is applied only when arguments are passed, so a message containing braces
            // but no arguments is logged literally, e.g. "{x}" stays "{x}".
            string message = format;
            if (args != null && args.Length > 0)
            {
                message = string.Format(format, args);
            }
            ExecContext.LogLine("Output", message);
        }

        protected void LogWarning(string format, params object[] args)
        {
            string message = format;
            if (args != null && args.Length > 0)
            {
                message = string.Format(format, args);
            }

            // Warnings from this controller are always tagged with the same subsystem label.
            LogEntry entry = new LogEntry();
            entry.Subsystem = "LiveHelp LiveHelpServerController";
            entry.Message = message;
            LogWarning(entry);
        }

        protected void LogWarning(LogEntry e)
        {
            ExecContext.Log("Warnings", e);
        }

        /// <summary>
        /// Formats the message the same way as the log helpers and always throws
        /// LiveHelpServerException; it never returns normally.
        /// </summary>
        protected void RaiseException(string format, params object[] args)
        {
            string message = format;
            if (args != null && args.Length > 0)
            {
                message = string.Format(format, args);
            }
            throw new LiveHelpServerException(message);
        }

        /// <summary>
        /// Rebuilt on every read from the current fields, so changes made by a constructor are
        /// picked up; e.g. a null mUsername gives integrated security with no user or password,
        /// while "sa" sets IntegratedSecurity false plus User ID and Password.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
                sb.DataSource = mServer;
                sb.InitialCatalog = mDatabase;
                sb.IntegratedSecurity = mUsername == null;
                if (mUsername != null)
                {
                    sb.UserID = mUsername;
                    sb.Password = mPassword;
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Opens a new connection for each get or set; the getter reads the flag from the Admin
        /// table and passes false as the default for GetSafeDBValue.
        /// </summary>
        public bool EnableServerPassword
        {
            get
            {
                using (DatabaseWrapper db = new DatabaseWrapper(ExecContext, mServer, mDatabase, mUsername, mPassword))
                {
                    db.Connect();
                    using (DbCommand cmd = db.CreateCommand())
                    {
                        cmd.CommandText = @"
SELECT     EnableServerPassword
FROM         Admin
";

                        return cmd.ExecuteScalar().GetSafeDBValue<bool>(false);
                    }
                }
            }
            set
            {
                using (DatabaseWrapper db = new DatabaseWrapper(ExecContext, mServer, mDatabase, mUsername, mPassword))
                {
                    db.Connect();
                    using (DbCommand cmd = db.CreateCommand())
                    {
                        // The UPDATE has no WHERE clause, so every row of Admin receives the new
                        // value.
                        cmd.CommandText = @"
UPDATE    Admin
SET              EnableServerPassword = @ServerPassword
";
                        db.AddWithValue(cmd, "ServerPassword", value);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /*
         * Functional Routines
         */

        public int Version
        {
            get
            {
                // GetVersion runs only while the cached value is still -1, so a GetVersion result
                // of -1 is fetched again on the next read.
                if (mVersion == -1)
                {
                    mVersion = GetVersion();
                }
                return mVersion;
            }
        }
    }
}
