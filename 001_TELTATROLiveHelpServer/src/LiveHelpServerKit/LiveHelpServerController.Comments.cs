/*
 * Builds and applies per-key live help settings as XML, reports license state, stores new comments
 * and changes comment status, sending the email notifications each step calls for. Each keyed
 * public entry point first calls ThrowOnKeyNotActivatedOrInvalid and throws
 * LiveHelpServerException when it returns false. GetTarget and ConfigureTarget use the same
 * ProjectSetup attribute names with the same defaults, so a settings document can be read, edited
 * and sent back. The public AddComment overloads build a CommentData and pass it to the private
 * AddComment, which inserts the row and may call SendEmailNotifications. SetCommentStatus reads
 * the affected rows through GetCommentEmailData before changing them, so it can tell which
 * comments really changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Web;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKeyKit;
using TELTATRO.LicensingKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.SqlKit;
using TELTATRO.TaskSchedulerKit;
using TELTATRO.WebServiceKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LiveHelpServerKit
{
	public partial class LiveHelpServerController : Controller
	{
		/// <summary>
		/// Builds a LiveHelpTarget document. Setup values, ServerMode and the excluded IP list
		/// become root attributes, GetProjectUsers writes into the root, and the notification,
		/// manifest setup and manifest task nodes are appended only when their getters return
		/// non-null.
		/// </summary>
		public XmlDocument GetTarget(string liveHelpKey)
		{
			if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
			{
				throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
			}

			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<LiveHelpTarget />";
			XmlNode root = doc.DocumentElement;

			GetTargetProjectSetup(liveHelpKey, root);
			XmlNodeWrapper.SetAttribute(root, "ServerMode", mConfiguration.IsTorbeTraMode);

			StringList list = GetExcludedIPs(liveHelpKey);
			XmlNodeWrapper.SetAttribute(root, "ExcludedIPs", list.ToString());

			GetProjectUsers(liveHelpKey, root);

			XmlNode node = GetEmailNotifications(liveHelpKey);
			if (node != null)
			{
				// Appending through InnerXml re-parses the root's current children together with
				// the new markup. The root's attributes set above are kept, since InnerXml covers
				// only the children.
				root.InnerXml += node.OuterXml;
			}

			node = GetManifestSetup(liveHelpKey);
			if (node != null)
			{
				root.InnerXml += node.OuterXml;
			}

			node = GetManifestTasks(liveHelpKey);
			if (node != null)
			{
				root.InnerXml += node.OuterXml;
			}

			return doc;
		}

		/// <summary>
		/// Reads the ProjectSetup row for the key and copies its fields onto root as attributes.
		/// When a column is NULL its fallback is used: false for anonymous comments and expiry,
		/// true for filtering and rating, 90 days, and null for EndTime and HelpSystemName. These
		/// match the defaults ConfigureTarget applies to missing attributes.
		/// </summary>
		private void GetTargetProjectSetup(string liveHelpKey, XmlNode root)
		{
			using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
			{
				wrapper.Connect();

				using (DbCommand cmd = wrapper.CreateCommand())
				{
					string sql = @"
SELECT     AnonymousCommentsEnabled, FilteredCommentsEnabled, RatingEnabled, EndTime,
           ExpireComments, ExpireCommentsAfterDays,
           HelpSystemName
FROM       ProjectSetup
WHERE     (LiveHelpKey = @LiveHelpKey)
";
					// The key is bound as a parameter, not spliced into the SQL text.
					wrapper.AddWithValue(cmd, "@LiveHelpKey", liveHelpKey);
					cmd.CommandText = sql;

					using (DbDataReader reader = cmd.ExecuteReader())
					{
						// Only the first matching row is used. When no row matches, root gets none
						// of these attributes.
						if (reader.Read())
						{
							bool anonymousCommentsEnabled = SqlHelpers.GetSafeDBValue(reader["AnonymousCommentsEnabled"], false);
							bool filteredCommentsEnabled = SqlHelpers.GetSafeDBValue(reader["FilteredCommentsEnabled"], true);
							bool ratingEnabled = SqlHelpers.GetSafeDBValue(reader["RatingEnabled"], true);
							DateTime? endTime = SqlHelpers.GetSafeDBValue<DateTime?>(reader["EndTime"], null);
							bool expireComments = SqlHelpers.GetSafeDBValue(reader["ExpireComments"], false);
							int commentExpirationDays = SqlHelpers.GetSafeDBValue(reader["ExpireCommentsAfterDays"], 90);
							string helpSystemName = SqlHelpers.GetSafeDBValue<string>(reader["HelpSystemName"], null);

							XmlNodeWrapper.SetAttribute(root, "AnonymousCommentsEnabled", anonymousCommentsEnabled);
							XmlNodeWrapper.SetAttribute(root, "FilteredCommentsEnabled", filteredCommentsEnabled);
							XmlNodeWrapper.SetAttribute(root, "RatingEnabled", ratingEnabled);
							// EndTime is sent out here, but ConfigureTarget does not read it back
							// or write it.
							XmlNodeWrapper.SetAttribute(root, "EndTime", endTime);
							XmlNodeWrapper.SetAttribute(root, "ExpireComments", expireComments);
							XmlNodeWrapper.SetAttribute(root, "ExpireCommentsAfterDays", commentExpirationDays);
							XmlNodeWrapper.SetAttribute(root, "HelpSystemName", helpSystemName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a license summary without any key check. Which attributes appear depends on the
		/// branch. A trial gets InTrial, TrialStatus and TrialRemaining. Any other license gets
		/// ActivationStatus and IsEnterprise, and subscription keys also get the subscription
		/// attributes. Readers must allow for attributes that are absent.
		/// </summary>
		public XmlDocument GetPulseConfiguration()
		{
			// configure settings based on license key.
			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<TorbeTraPulseConfiguration />";
			XmlNode root = doc.DocumentElement;

			PulseWebLicensingWrapper wrapper = PulseWebLicensingWrapper.CreateController(true);
			XmlNodeWrapper.SetAttribute(root, "AllowedInternalUsers", wrapper.AllowedInternalUserCount());
			XmlNodeWrapper.SetAttribute(root, "AllowedExternalUsers", wrapper.AllowedExternalUserCount());
			XmlNodeWrapper.SetAttribute(root, "CurrentInternalUsers", wrapper.CurrentInternalUserCount());
			XmlNodeWrapper.SetAttribute(root, "CurrentExternalUsers", wrapper.CurrentExternalUserCount());

			if (wrapper.IsInTrial())
			{
				// Inside this branch IsInTrial() has just returned true, so InTrial is always
				// written as true.
				XmlNodeWrapper.SetAttribute(root, "InTrial", wrapper.IsInTrial());
				// TrialStatus holds the IsTrialExpired result, so true means the trial has run
				// out.
				XmlNodeWrapper.SetAttribute(root, "TrialStatus", wrapper.IsTrialExpired());
				XmlNodeWrapper.SetAttribute(root, "TrialRemaining", wrapper.GetTrialRemainingDays());
			}
			else
			{
				if (wrapper.IsSubscriptionKey())
				{
					XmlNodeWrapper.SetAttribute(root, "IsSubscriptionType", true);
					XmlNodeWrapper.SetAttribute(root, "IsEvaluation", wrapper.IsEvaluationKey());
					XmlNodeWrapper.SetAttribute(root, "SubscriptionKeyStatus", wrapper.IsKeyExpired());
					// A subscription with no end date is written as DateTime.MinValue rather than
					// being left out.
					XmlNodeWrapper.SetAttribute(root, "SubscriptionExpirationDate", wrapper.GetSubscriptionEnd().HasValue ? wrapper.GetSubscriptionEnd().Value : DateTime.MinValue);
				}
				// Set for every non-trial license, whether or not it is a subscription key.
				XmlNodeWrapper.SetAttribute(root, "ActivationStatus", wrapper.IsValidActivation());
				XmlNodeWrapper.SetAttribute(root, "IsEnterprise", wrapper.IsEnterprise());
			}

			return doc;
		}

		/// <summary>
		/// Resolves the pid to its live help key, checks that key, and then reports whether
		/// anonymous comments are allowed.
		/// </summary>
		public bool GetAnonymousEnabled(string pid)
		{
			string liveHelpKey = GetLiveHelpKey(pid);
			if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
			{
				throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
			}

			return GetAnonymousCommentsEnabled(liveHelpKey);
		}

		/// <summary>
		/// Applies a settings document to the ProjectSetup row whose ID AcquireProjectSetupID
		/// returns. Attributes that are missing fall back to the same defaults GetTarget uses. The
		/// excluded IP list is replaced in full. The ProjectUsers, Notifications, ManifestSettings
		/// and ManifestTasks children are optional, and when one is absent its stored data is left
		/// as it is.
		/// </summary>
		public void ConfigureTarget(string liveHelpKey, XmlDocument doc)
		{
			if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
			{
				throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
			}

			XmlNode settingsNode = doc.DocumentElement;

			bool anonymousCommentsEnabled = XmlNodeWrapper.GetAttributeBool(settingsNode, "AnonymousCommentsEnabled", false);
			bool filteredCommentsEnabled = XmlNodeWrapper.GetAttributeBool(settingsNode, "FilteredCommentsEnabled", true);
			bool ratingEnabled = XmlNodeWrapper.GetAttributeBool(settingsNode, "RatingEnabled", true);
			StringList excludedList = XmlNodeWrapper.GetAttributeStringList(settingsNode, "ExcludedIPs", ';');
			int projectID = AcquireProjectSetupID(liveHelpKey);
			bool commentExpiration = XmlNodeWrapper.GetAttributeBool(settingsNode, "ExpireComments", false);
			int commentExpirationDays = XmlNodeWrapper.GetAttributeInt(settingsNode, "ExpireCommentsAfterDays", 90);
			string helpSystemName = XmlNodeWrapper.GetAttributeString(settingsNode, "HelpSystemName", null);

			XmlNode usersNode = XmlNodeWrapper.LookupChild(settingsNode, "ProjectUsers");
			XmlNode notificationsNode = XmlNodeWrapper.LookupChild(settingsNode, "Notifications");
			XmlNode manifestSetupNode = XmlNodeWrapper.LookupChild(settingsNode, "ManifestSettings");
			XmlNode manifestTasksNode = XmlNodeWrapper.LookupChild(settingsNode, "ManifestTasks");
			Dictionary<string, object> values = new Dictionary<string, object>();

			values.Add("AnonymousCommentsEnabled", anonymousCommentsEnabled);
			values.Add("FilteredCommentsEnabled", filteredCommentsEnabled);
			values.Add("RatingEnabled", ratingEnabled);
			values.Add("ExpireComments", commentExpiration);
			values.Add("ExpireCommentsAfterDays", commentExpirationDays);
			values.Add("HelpSystemName", helpSystemName);

			Dictionary<string, object> where = new Dictionary<string, object>();
			where.Add("ID", projectID);

			// Updates only the six setup columns listed in values, matched on the row ID.
			SqlHelpers.SqlUpdate(ConnectionString, "ProjectSetup", values, null, "ID = @ID", where);

			// update exluded ip list
			Dictionary<string, object> ipWhere = new Dictionary<string, object>();
			ipWhere.Add("ProjectSetupID", projectID);
			// All existing excluded IPs for the project are deleted and the posted list is then
			// inserted one row at a time. An address left out of the posted list is therefore
			// removed.
			SqlHelpers.SqlDelete(ConnectionString, "ExcludedIP", null, "ProjectSetupID = @ProjectSetupID", ipWhere);

			foreach (string ip in excludedList)
			{
				Dictionary<string, object> item = new Dictionary<string, object>();
				item.Add("ProjectSetupID", projectID);
				item.Add("IPAddress", ip);

				SqlHelpers.SqlInsert(ConnectionString, "ExcludedIP", item);
			}

			// users
			if (usersNode != null)
			{
				SetProjectUsers(projectID, usersNode);
			}

			// email notifications
			if (notificationsNode != null)
			{
				foreach (XmlNode node in notificationsNode.ChildNodes)
				{
					// Each notification child names its template by the id attribute, which
					// defaults to -1 when absent. Subject and Body default to empty strings.
					int id = XmlNodeWrapper.GetAttributeInt(node, "id", -1);
					string subject = XmlNodeWrapper.GetAttributeString(node, "Subject", string.Empty);
					string body = XmlNodeWrapper.GetAttributeString(node, "Body", string.Empty);
					UpdateEmailNotification(liveHelpKey, id, subject, body);
				}
			}

			// manifest setup
			if (manifestSetupNode != null)
			{
				UpdateManifestSetup(liveHelpKey, manifestSetupNode);
			}

			// manifest tasks
			if (manifestTasksNode != null)
			{
				UpdateManifestTasks(liveHelpKey, manifestTasksNode);
			}
		}

		/// <summary>
		/// Looks up a user profile by its pending GUID. It returns the text "Pending" when the
		/// status is Pending or when no row matches, since status starts as Pending. It returns the
		/// profile's Guid as a string when the status is Complete, and null for any other status.
		/// For example, a NULL Status column reads as -1, which is neither value, so the result is
		/// null.
		/// </summary>
		public string CheckUserStatus(Guid pendingGuid)
		{
			Dictionary<string, object> where = new Dictionary<string, object>();
			where.Add("PendingGuid", pendingGuid.ToString());

			List<Dictionary<string, object>> list = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Guid, Status", "PendingGuid = @PendingGuid", where);
			string result = null;
			UserProfileStatus status = UserProfileStatus.Pending;
			if (list.Count > 0)
			{
				result = SqlHelpers.GetValueGuid(list[0], "Guid").ToString();
				status = (UserProfileStatus)SqlHelpers.GetValueInt(list[0], "Status", -1);
			}

			if (status == UserProfileStatus.Pending)
				return status.ToString();
			else if (status == UserProfileStatus.Complete)
				return result;
			return null;
		}

		/// <summary>
		/// Stores one comment. The encrypted tid is decoded into key, topic, title and version.
		/// When anonymous comments are off, the user must exist and the username is replaced by the
		/// stored one. IDs, version and timestamps are filled in here, whatever the caller set. A
		/// caller-supplied Accepted status is kept; otherwise the status is Pending when filtering
		/// is on and Accepted when it is off.
		/// </summary>
		private Guid AddComment(string tid, CommentData commentData, bool sendCommentSubmittedNotification)
		{
			LiveHelpTopicDecryptedId hid = new LiveHelpTopicDecryptedId(tid);
			string liveHelpKey = hid.Key;

			if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
			{
				throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
			}

			bool anonymousCommentsEnabled = false;
			bool filteredCommentsEnabled = false;
			bool ratingEnabled = false;
			string reviewerList = null;
			string adminList = null;

			// The reviewer and admin lists are also read here, but this method does not use them.
			GetProjectSettings(liveHelpKey, out anonymousCommentsEnabled, out filteredCommentsEnabled, out ratingEnabled, out reviewerList, out adminList);

			if (!anonymousCommentsEnabled)
			{
				// make sure user exists
				if (!DoesUserExist(commentData.UserGuid))
				{
					throw new LiveHelpServerException(S.Get(10, "User guid doesn't exist: ") + commentData.UserGuid);
				}

				commentData.Username = GetUsername(commentData.UserGuid);
			}

			int topicID = AcquireTopicID(liveHelpKey, hid.Topic, hid.Title);

			commentData.TopicID = topicID;
			commentData.CommentID = Guid.NewGuid();
			commentData.Version = hid.Version;
			// Local time is used. AcceptTimestamp is set equal to Timestamp even when the comment
			// starts out Pending.
			commentData.Timestamp = DateTime.Now;
			commentData.AcceptTimestamp = commentData.Timestamp;

			if (commentData.Status != CommentStatus.Accepted)
			{
				if (filteredCommentsEnabled)
				{
					commentData.Status = CommentStatus.Pending;
				}
				else
				{
					commentData.Status = CommentStatus.Accepted;
				}
			}

			StringList list = new StringList();
			list.Add("CommentID");
			list.Add("Version");
			list.Add("TopicID");
			list.Add("Username");
			list.Add("Subject");
			list.Add("Comment");
			list.Add("Timestamp");
			list.Add("Status");
			list.Add("Reviewer");
			list.Add("AcceptTimestamp");

			// UserGuid and ParentCommentID are inserted only when they are non-empty, so anonymous
			// or top-level comments leave those columns to the database default.
			if (commentData.UserGuid != Guid.Empty)
			{
				list.Add("UserGuid");
			}


			if (commentData.ParentCommentID != Guid.Empty)
			{
				list.Add("ParentCommentID");
			}

			// The explicit cast uses CommentData's own conversion to a DataTable, and the array
			// limits which columns are inserted.
			SqlHelpers.SqlInsert(ConnectionString, (System.Data.DataTable)commentData, "Comment", list.ToArray());

			// With filtering on, a Pending comment only alerts project users through the submitted
			// notice, and readers are told later when SetCommentStatus accepts it. When the flag
			// is false, the comment was pre-accepted by the public overload for a project user, so
			// readers are notified at once. With filtering off, readers are always notified.
			if (filteredCommentsEnabled)
			{
				if (sendCommentSubmittedNotification)
				{
					// comment submitted notification
					StringList emailList = GetProjectUsersForNotification(liveHelpKey, NotificationType.CommentSubmitted);
					if (emailList != null && emailList.Count > 0)
					{
						foreach (string email in emailList)
						{
							SendNewCommentNotification(tid, email, liveHelpKey, hid.Topic, hid.Title, commentData, true);
						}
					}
				}
				else
				{
					SendEmailNotifications(tid, liveHelpKey, hid.Title, commentData.CommentID, commentData.ParentCommentID, commentData.TopicID, commentData.UserGuid,
					  commentData.Username, commentData.Timestamp, commentData.Subject, commentData.Comment);
				}
			}
			else
			{
				// comment submitted notification
				if (sendCommentSubmittedNotification)
				{
					StringList emailList = GetProjectUsersForNotification(liveHelpKey, NotificationType.CommentSubmitted);
					if (emailList != null && emailList.Count > 0)
					{
						foreach (string email in emailList)
						{
							SendNewCommentNotification(tid, email, liveHelpKey, hid.Topic, hid.Title, commentData, false);
						}
					}
				}

				SendEmailNotifications(tid, liveHelpKey, hid.Title, commentData.CommentID, commentData.ParentCommentID, commentData.TopicID, commentData.UserGuid,
				  commentData.Username, commentData.Timestamp, commentData.Subject, commentData.Comment);

			}

			return commentData.CommentID;
		}

		/// <summary>
		/// Sends reader notifications in three passes, sharing emailSentList so that no address
		/// gets more than one mail. The first pass covers authors of ancestor comments, the second
		/// topic subscribers, and the third help-system subscribers. For example, take reply C to
		/// B, where B replies to A. The authors of B and then A each get one reply mail if they
		/// opted in. If A's author also follows the topic, pass two skips them.
		/// </summary>
		private void SendEmailNotifications(string tid, string liveHelpKey, string topicTitle, Guid commentID, Guid parentCommentID, int topicID, Guid userGuid, string username, DateTime timestamp, string subject, string comment)
		{
			// make sure we don't send duplicate emails
			StringList emailSentList = new StringList();


			// 1)
			// sends comment reply message
			Guid cgid = parentCommentID;
			// Walks up the parent chain until reaching a comment whose ParentCommentID is empty,
			// which is the top-level comment.
			while (cgid != Guid.Empty)
			{
				CommentData cd = GetCommentData(cgid);

				// Anonymous ancestors have no profile, so they are skipped, but the walk still
				// continues to their parent.
				if (cd.UserGuid != Guid.Empty)
				{
					// get info about user for comment getting replied to		
					UserProfile profile = GetUserProfile(cd.UserGuid);
					string notifyReplies = profile.GetItem("CommentReplyNotification");

					bool emailNotification = Value.GetBooleanValue(notifyReplies, false);
					if (emailNotification)
					{
						string toEmailAddress = profile.Items["EmailAddress"];
						if ((emailSentList.Count == 0) || (!emailSentList.Contains(toEmailAddress)))
						{
							// make sure comment author isn't the one responding
							if (userGuid != cd.UserGuid)
							{
								// a registered user made the comment, send email							
								SendReplyCommentNotificationFromTemplate(tid, liveHelpKey, topicTitle, toEmailAddress, username,
											  timestamp, subject, comment, commentID, cd);

								// add to list of sent emails
								emailSentList.AddUnique(toEmailAddress);
							}
						}
					}
				}

				cgid = cd.ParentCommentID;
			}

			// The replier's profile is loaded at most once, only for a registered user, and only
			// when a subscriber list has entries.
			UserProfile currentUserprofile = null;
			// 2)
			// sends comment on same topic notification
			List<string> users = GetUsersForCommentSameTopicNotification(topicID);
			foreach (string email in users)
			{
				if (currentUserprofile == null && userGuid != Guid.Empty)
				{
					currentUserprofile = GetUserProfile(userGuid);
				}

				// make sure comment author isn't the one responding
				if (currentUserprofile == null || (email != currentUserprofile.GetItem("EmailAddress")))
				{
					if (!emailSentList.Contains(email))
					{
						SendSameTopicCommentNotificationFromTemplate(tid, liveHelpKey, topicTitle, email, username, timestamp, subject, comment, commentID);

						// add to list of sent emails
						emailSentList.AddUnique(email);
					}
				}
			}


			// 3)
			// sends comment on same help system notification
			List<string> helpSystemUsers = GetUsersForCommentSameHelpSystemNotification(liveHelpKey);
			foreach (string email in helpSystemUsers)
			{
				if (currentUserprofile == null && userGuid != Guid.Empty)
				{
					currentUserprofile = GetUserProfile(userGuid);
				}

				// make sure comment author isn't the one responding
				if (currentUserprofile == null || (email != currentUserprofile.GetItem("EmailAddress")))
				{
					if (!emailSentList.Contains(email))
					{
						SendSameHelpSystemCommentNotificationFromTemplate(tid, liveHelpKey, topicTitle, email, username, timestamp, subject, comment, commentID);

						// add to list of sent emails
						emailSentList.AddUnique(email);
					}
				}
			}

		}

		/// <summary>
		/// Public entry point that takes string inputs. A non-empty userGuid or parentCommentID
		/// must be in a valid Guid format, or the Guid constructor throws. The ID, topic, version
		/// and timestamp fields below are placeholders that the private overload overwrites.
		/// </summary>
		public Guid AddComment(string tid, string userGuid, string userName, string subject, string comment, string parentCommentID)
		{
			Guid ugid = Guid.Empty;
			Guid pcid = Guid.Empty;
			if (!string.IsNullOrEmpty(userGuid))
			{
				ugid = new Guid(userGuid);
			}

			if (!string.IsNullOrEmpty(parentCommentID))
			{
				pcid = new Guid(parentCommentID);
			}

			CommentData data = new CommentData();
			data.CommentID = Guid.Empty;
			data.ParentCommentID = pcid;
			data.Version = null;
			data.TopicID = 0;
			data.UserGuid = ugid;
			data.Username = userName;
			data.Subject = subject;
			data.Comment = comment;
			data.Timestamp = DateTime.MinValue;
			data.Status = CommentStatus.Pending;
			data.Reviewer = null;
			data.AcceptTimestamp = DateTime.MinValue;
			bool notifyOnCommentSubmitted = true;

			// When a registered user's email is on the project users list, the comment is stored
			// as Accepted and the submitted notice to project users is skipped.
			if (ugid != Guid.Empty)
			{
				UserProfile user = GetUserProfile(ugid);
				if (user != null)
				{
					LiveHelpTopicDecryptedId hid = new LiveHelpTopicDecryptedId(tid);
					string liveHelpKey = hid.Key;

					string email = user.GetItem("EmailAddress");
					StringList users = GetProjectUsersList(liveHelpKey);
					if (users.Contains(email))
					{
						data.Status = CommentStatus.Accepted;
						notifyOnCommentSubmitted = false;
					}
				}
			}

			return AddComment(tid, data, notifyOnCommentSubmitted);
		}

		/// <summary>
		/// Same as the overload above, for a comment with no parent.
		/// </summary>
		public Guid AddComment(string tid, string userGuid, string username, string subject, string comment)
		{
			return AddComment(tid, userGuid, username, subject, comment, null);
		}

		/// <summary>
		/// Wraps the comments from the three-argument overload in a LiveHelpComments root. Only
		/// that node's inner XML is copied, so its own element name and attributes are not carried
		/// over.
		/// </summary>
		public XmlDocument GetAllTopicComments(string liveHelpKey, string topicPath)
		{
			if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
			{
				throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
			}

			XmlDocument childDoc = new XmlDocument();
			childDoc.InnerXml = "<LiveHelpComments />";

			XmlNode xmlComments = GetAllTopicComments(liveHelpKey, topicPath, null);

			childDoc.DocumentElement.InnerXml = xmlComments.InnerXml;

			return childDoc;
		}

		private List<Dictionary<string, object>> GetCommentEmailData(string liveHelpKey, List<string> commentIDs)
		{
			// first get all the comment info before updating it
			Dictionary<string, object> where = new Dictionary<string, object>();
			where.Add("LiveHelpKey", liveHelpKey);

			StringBuilder commentIDWhere = new StringBuilder("LiveHelpKey = @LiveHelpKey AND (");
			bool first = true;
			int count = 0;
			foreach (string cid in commentIDs)
			{
				if (!first)
				{
					commentIDWhere.Append(" OR ");
				}

				string key = string.Format("CommentID_{0}", count++);
				commentIDWhere.AppendFormat("CommentID = @{0}", key);
				where.Add(key, cid);

				first = false;
			}

			commentIDWhere.Append(")");

			string idwhere = commentIDWhere.ToString();

			// retrieve email data
			List<Dictionary<string, object>> data = SqlHelpers.SqlSelect(ConnectionString, "(Comment INNER JOIN Topic ON Comment.TopicID = Topic.ID) INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID", "CommentID, ParentCommentID, TopicID, UserGuid, Username, Timestamp, Subject, TopicPath, TopicTitle, Comment, Status", idwhere, where);

			return data;
		}

		/// <summary>
		/// Sets the status of the listed comments in the key's project. The rows are read before
		/// they change, so the previous status can be compared with the new one. Accepted updates
		/// the rows and sends reader notifications only for comments that were not already
		/// Accepted. Rejected deletes the rows and their child comments. Pending and Response only
		/// update the status. Afterwards project users who subscribed get one summary mail listing
		/// the comments whose status changed.
		/// </summary>
		public void SetCommentStatus(string liveHelpKey, List<string> commentIDs, byte status)
		{
			if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
			{
				throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
			}

			if (commentIDs.Count == 0)
			{
				return;
			}

			// This read must come before the update or delete below. Otherwise every stored status
			// would already equal newStatus, and no notification or summary entry would be
			// produced.
			List<Dictionary<string, object>> commentEmailData = GetCommentEmailData(liveHelpKey, commentIDs);


			Dictionary<string, object> where = new Dictionary<string, object>();
			where.Add("LiveHelpKey", liveHelpKey);
			string from = "(Comment INNER JOIN Topic ON Comment.TopicID = Topic.ID) INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID";
			string whereClause = null;

			// Builds the same parameterised ID filter as GetCommentEmailData, this time for the
			// update or delete.
			StringBuilder idwhere = new StringBuilder("LiveHelpKey = @LiveHelpKey AND (");
			bool first = true;
			int count = 0;
			foreach (string cid in commentIDs)
			{
				if (!first)
				{
					idwhere.Append(" OR ");
				}

				string key = string.Format("CommentID_{0}", count++);
				idwhere.AppendFormat("CommentID = @{0}", key);
				where.Add(key, cid);

				first = false;
			}

			idwhere.Append(")");

			whereClause = idwhere.ToString();



			CommentStatus newStatus = (CommentStatus)status;
			if (newStatus == CommentStatus.Accepted)
			{
				Dictionary<string, object> values = new Dictionary<string, object>();
				values.Add("Status", CommentStatus.Accepted);

				// The join in from limits the update to comments under this key's project.
				SqlHelpers.SqlUpdate(ConnectionString, "Comment", values, from, whereClause, where);

				// update the project version
				GetVersion();


				foreach (Dictionary<string, object> data in commentEmailData)
				{
					// The unbox to byte requires the Status value to come back as a boxed byte,
					// for example from a tinyint column; any other type throws
					// InvalidCastException.
					CommentStatus currentStatus = (CommentStatus)(byte)data["Status"];
					if (currentStatus != newStatus)
					{
						Guid commentID = SqlHelpers.GetValueGuid(data, "CommentID");
						Guid parentCommentID = SqlHelpers.GetValueGuid(data, "ParentCommentID");
						int topicID = SqlHelpers.GetValueInt(data, "TopicID", -1);
						Guid userGuid = SqlHelpers.GetValueGuid(data, "UserGuid");
						string username = SqlHelpers.GetValueString(data, "Username");
						DateTime timestamp = SqlHelpers.GetValueDateTime(data, "Timestamp");
						string subject = SqlHelpers.GetValueString(data, "Subject");
						string topicTitle = SqlHelpers.GetValueString(data, "TopicTitle");
						string comment = SqlHelpers.GetValueString(data, "Comment");
						string topicPath = SqlHelpers.GetValueString(data, "TopicPath");
						// Notification templates need a tid, so one is rebuilt from the key and
						// topic path alone.
						string tid = new LiveHelpTopicEncryptedId(liveHelpKey, null, topicPath, null).Encoded;

						SendEmailNotifications(tid, liveHelpKey,
							topicTitle, commentID, parentCommentID, topicID, userGuid, username, timestamp, subject, comment);
					}
				}
			}
			else if (newStatus == CommentStatus.Rejected)
			{
				// The rejected comments are deleted first, and then each one's replies are removed
				// through DeleteChildComments.
				SqlHelpers.SqlDelete(ConnectionString, "Comment", from, whereClause, where);

				foreach (string commentID in commentIDs)
				{
					DeleteChildComments(liveHelpKey, new Guid(commentID));
				}
			}
			else if (newStatus == CommentStatus.Pending || newStatus == CommentStatus.Response)
			{
				Dictionary<string, object> values = new Dictionary<string, object>();
				values.Add("Status", newStatus);
				SqlHelpers.SqlUpdate(ConnectionString, "Comment", values, from, whereClause, where);
			}




			// comment status changed notification
			StringList emailList = GetProjectUsersForNotification(liveHelpKey, NotificationType.CommentStatusChanged);
			if (emailList != null && emailList.Count > 0)
			{
				if (commentEmailData == null)
				{
					commentEmailData = GetCommentEmailData(liveHelpKey, commentIDs);
				}

				// The subject names the help system when one is set and uses the generic text
				// otherwise.
				string subject = "";
				string helpSystemName = GetHelpSystemName(liveHelpKey);
				string body = string.Empty;
				if (!string.IsNullOrEmpty(helpSystemName))
				{
					subject = string.Format("[TorbeTra Pulse]: Comment statuses have been changed in {0}", helpSystemName);
				}
				else
				{
					subject = "[TorbeTra Pulse]: Comment statuses have been changed";
				}

				StringBuilder bodyBuilder = new StringBuilder();

				bodyBuilder.AppendLine("<html>");
				bodyBuilder.AppendLine("<body>");

				bodyBuilder.Append("<div style='font-family: Verdana; font-size: 12px;'>");
				bodyBuilder.Append("<p>");
				bodyBuilder.AppendFormat(S.Get(39, "The following comment statuses have been set to: {0}"), Comment.GetStatusName(newStatus));
				bodyBuilder.Append("</p>");

				int index = 0;
				foreach (Dictionary<string, object> data in commentEmailData)
				{
					string username = SqlHelpers.GetValueString(data, "Username");
					DateTime timestamp = SqlHelpers.GetValueDateTime(data, "Timestamp");
					string subjectText = SqlHelpers.GetValueString(data, "Subject");
					string topicTitle = SqlHelpers.GetValueString(data, "TopicTitle");
					string commentText = SqlHelpers.GetValueString(data, "Comment");
					CommentStatus currentStatus = (CommentStatus)(byte)data["Status"];
					// Only comments whose earlier status differs from the new one are listed, and
					// index counts them.
					if (currentStatus != newStatus)
					{
						index++;
						bodyBuilder.Append("<hr />");
						bodyBuilder.Append("<p>");
						// User-entered text is HTML-encoded before it goes into the mail body. The
						// timestamp uses default DateTime formatting.
						bodyBuilder.AppendFormat("{0}: {1}", S.Get(12, "Username"), HttpUtility.HtmlEncode(username));
						bodyBuilder.Append("<br />");

						bodyBuilder.AppendFormat("{0}: {1}", S.Get(13, "Date"), timestamp);
						bodyBuilder.Append("<br />");

						bodyBuilder.AppendFormat("{0}: {1}", S.Get(14, "Subject"), HttpUtility.HtmlEncode(subjectText));
						bodyBuilder.Append("<br />");

						bodyBuilder.AppendFormat("{0}: {1}", S.Get(15, "Topic"), HttpUtility.HtmlEncode(topicTitle));
						bodyBuilder.Append("<br />");

						bodyBuilder.AppendFormat("{0}: {1}", S.Get(16, "Comment"), HttpUtility.HtmlEncode(commentText));
						bodyBuilder.Append("</p>");
					}
				}
				bodyBuilder.Append("</div>");

				bodyBuilder.AppendLine("</body>");
				bodyBuilder.AppendLine("</html>");

				body = bodyBuilder.ToString();

				// No mail is sent when nothing changed, for example when every listed comment
				// already had the new status.
				if (index > 0)
				{
					TrySendEmail(mMailSender, emailList, subject, body);
				}
			}
		}
	}
}
