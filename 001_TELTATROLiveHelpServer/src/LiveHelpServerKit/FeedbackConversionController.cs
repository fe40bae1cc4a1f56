/*
 * Migrates a feedback database into a Pulse database. Help systems become feeds, topics become a
 * feed with a page and a filter, approved profiles and project users become accounts, and comments
 * become activities. Import fixes the order: help systems first so topics can nest under their
 * feed; comments read and flattened before users so per-user counts see the final reply shape;
 * topics and accounts before comments, since each comment is matched against both lists. New Pulse
 * IDs are written back to the feedback Topic and project setup rows. Comments with no known user
 * fall back to one lazily loaded anonymous account.
 */
using System;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.SqlKit;

using System.Collections.Generic;

namespace TELTATRO.LiveHelpServerKit
{
	public class FeedbackConversionController : Controller
	{
		private PulseDatabaseController mPulseDB;
		private LiveHelpServerController mFeedbackDB;
		/// <summary>
		/// Fixed ID stamped as FeedbackID on the anonymous account, and copied into comments that
		/// have no UserGuid.
		/// </summary>
		private Guid mAnonymousUserGuid = new Guid("{8007D091-96D6-4891-9E38-7F17E013F0BC}");
		private PulseAccountData mAnonymousPulseAccount;
		
		public FeedbackConversionController(string feedbackServer, string feedbackDB, string feedbackUser, string feedbackPassword, string pulseServer, string pulseDB, string pulseUser, string pulsePassword)
		{
			mFeedbackDB = new LiveHelpServerController(feedbackServer, feedbackDB, feedbackUser, feedbackPassword, null);
			// The instance controller is used by all import steps; the static InitShared call
			// receives the same arguments.
			mPulseDB = new PulseDatabaseController(pulseServer, feedbackDB, pulseDB, pulseUser, pulsePassword);
			PulseDatabaseController.InitShared(pulseServer, feedbackDB, pulseDB, pulseUser, pulsePassword);
		}
		
		/// <summary>
		/// Loads the anonymous account on first use and tags it with mAnonymousUserGuid. If the
		/// lookup returns null, the field stays null and the lookup runs again on the next access.
		/// </summary>
		private PulseAccountData AnonymousPulseAccount
		{
			get
			{
				if (mAnonymousPulseAccount == null)
				{
					mAnonymousPulseAccount = mPulseDB.GetAnonymousAccount();
					if (mAnonymousPulseAccount != null)
					{
						mAnonymousPulseAccount.FeedbackID = mAnonymousUserGuid;
					}
				}
				return mAnonymousPulseAccount;
			}
		}
		
		/// <summary>
		/// Each step consumes lists produced by earlier steps, so the calls must stay in this
		/// order.
		/// </summary>
		public void Import()
		{
			ExecContext.LogStandard("Importing help systems");
			List<PulseHelpSystem> pulseHelpSystems = ImportHelpSystems();
			ExecContext.LogStandard("Getting comments");
			List<ImportCommentData> feedbackComments = GetComments();
			ExecContext.LogStandard("Flatting comments");
			FlattenComments(feedbackComments);
			ExecContext.LogStandard("Importing users");
			List<PulseAccountData> accounts = ImportUsers(feedbackComments);
			ExecContext.LogStandard("Importing topics");
			List<PulseTopicData> topics = ImportTopics(pulseHelpSystems);
			ExecContext.LogStandard("Importing comments");
			ImportComments(feedbackComments, accounts, topics);
		}
		
		/// <summary>
		/// Creates one account per approved profile, then an admin account for each project user
		/// whose email matched no approved profile. Email matching ignores case, so a profile and a
		/// project user whose emails differ only in case produce one admin account, not two.
		/// </summary>
		private List<PulseAccountData> ImportUsers(List<ImportCommentData> feedbackComments)
		{
			List<TELTATRO.LiveHelpCommonKit.UserProfile> dataRows = mFeedbackDB.GetUserProfiles("Status", (int)UserProfileStatus.Approved);
			List<PulseAccountData> pulseAccounts = new List<PulseAccountData>();
			List<Dictionary<string, object>> projectUsers = mFeedbackDB.GetProjectUsers();
			StringList usersAccessed = new StringList();
			if (dataRows.Count > 0)
			{
				foreach (TELTATRO.LiveHelpCommonKit.UserProfile profile in dataRows)
				{
					// A comment belongs to the profile when its UserGuid equals the profile's Guid
					// item.
					List<ImportCommentData> userComments = feedbackComments.FindAll(delegate(ImportCommentData a) { return a.UserGuid == new Guid(profile.GetItem("Guid")); });
					// After FlattenComments, every reply points at a first-level comment, so this
					// counts all of the user's replies, however deeply they were nested.
					List<ImportCommentData> commentReplies = userComments.FindAll(delegate(ImportCommentData a) { return a.ParentCommentID.HasValue; });
					bool isAdmin = (projectUsers.Find(delegate(Dictionary<string, object> a) { return string.Equals((string)a["EmailAddress"], profile.GetItem("EmailAddress"), StringComparison.InvariantCultureIgnoreCase); }) != null);
					if (isAdmin)
					{
						// Remembering the email makes the second loop skip this project user.
						usersAccessed.Add(profile.GetItem("EmailAddress"));
					}
					PulseAccountData pulseUser = ImportUser(profile, userComments.Count, commentReplies.Count, commentReplies.Count, 0, isAdmin);
					pulseAccounts.Add(pulseUser);
				}
			}

			if (projectUsers.Count > 0)
			{
				foreach (Dictionary<string, object> projectUser in projectUsers)
				{
					string emailAddress = (string)projectUser["EmailAddress"];
					if (usersAccessed.Find(delegate(string a) { return a.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase); }) == null)
					{
						// The username is the text before the first '@', or the whole string when
						// there is no '@'.
						string username = emailAddress.Contains("@") ? emailAddress.Substring(0, emailAddress.IndexOf("@")) : emailAddress;
						TELTATRO.LiveHelpCommonKit.UserProfile profile = new TELTATRO.LiveHelpCommonKit.UserProfile(string.Empty);
						profile.Items.Add("EmailAddress", emailAddress);
						profile.Items.Add("Username", username);
						// A fresh random Guid keeps ImportUser from returning the anonymous
						// account. No comment can match this Guid, so the counts are zero.
						profile.Items.Add("Guid", Guid.NewGuid().ToString());
						PulseAccountData pulseUser = ImportUser(profile, 0, 0, 0, 0, true);
						pulseAccounts.Add(pulseUser);
					}
				}
			}
			
			return pulseAccounts;
		}
		
		/// <summary>
		/// The display name is the full email. When the profile has no Guid, the shared anonymous
		/// account is returned instead of a new user, so several profiles can map to the same
		/// object. Otherwise FeedbackID is set to the profile Guid, which ImportComments uses to
		/// match comments to accounts.
		/// </summary>
		private PulseAccountData ImportUser(TELTATRO.LiveHelpCommonKit.UserProfile profile, int posts, int comments, int commented, int words, bool isAdmin)
		{
			string emailAddress = profile.GetItem("EmailAddress");
			string firstName = profile.GetItem("FirstName");
			string lastName = profile.GetItem("LastName");
			string username = emailAddress.Contains("@") ? emailAddress.Substring(0, emailAddress.IndexOf("@")) : emailAddress;
			string displayName = emailAddress;
			string userGuid = profile.GetItem("Guid");
			Guid gUserID = Guid.Empty;
			if (string.IsNullOrEmpty(userGuid))
			{
				return AnonymousPulseAccount;
			}
			else
			{
				gUserID = new Guid(userGuid);
			}
			
			PulseAccountData pulseUser = mPulseDB.CreateUser(emailAddress, firstName, lastName, username, displayName, null, null, null, null, null, true, isAdmin, posts, comments, commented, words);
			pulseUser.FeedbackID = gUserID;
			return pulseUser;
		}
		
		/// <summary>
		/// Turns each feedback topic row into a Pulse feed, page and filter. The feed is nested
		/// under the help system's feed when ProjectSetupID equals that system's LiveHelpID, and
		/// has no parent otherwise. The returned list links each feedback topic ID to its feed,
		/// page and filter; ImportComments posts into the filter.
		/// </summary>
		private List<PulseTopicData> ImportTopics(List<PulseHelpSystem> pulseHelpSystems)
		{
			/*
			 * Note this routine doesnt require the feedback help systems, because the topic list will know its own help system id, 
			 * and the PulseHelpSystems will keep track of both the feedback help system identifier, aswell as the pulse feed identifier
			 */
			//Set security.

			Guid groupAdmin = mPulseDB.GetAdminGroup();
			Guid groupAnonymous = mPulseDB.GetAnonymousGroup();
			List<PulseTopicData> pulseTopics = new List<PulseTopicData>();
			List<Dictionary<string, object>> dataRows = mFeedbackDB.GetTopics();
			
			// The entity type and group rights are resolved once here and reused for every topic.
			Guid topicEntity = CreateTopicGroup(mPulseDB);
			List<KeyValuePair<Guid,PulseAccessLevel>> groups = CreateDomainSecurityGroupSettings(mPulseDB);

			foreach (Dictionary<string, object> row in dataRows)
			{
				int topicID = (int)row["ID"];
				int projectSetupID = (int)row["ProjectSetupID"];
				string topicTitle = (string)row["TopicTitle"];

				PulseHelpSystem pulseSystem = pulseHelpSystems.Find(delegate(PulseHelpSystem a) { return a.FeedbackSystem.LiveHelpID == projectSetupID; });
				Guid? feedParent = null;
				if (pulseSystem != null)
				{
					feedParent = pulseSystem.FeedID;
				}
				
				Guid pulseTopic;
				Guid pageParent;
				Guid filterParent;
				CreatePulseTopic(mPulseDB, topicTitle, topicEntity, groups, out pulseTopic, out pageParent, out filterParent, feedParent);

				//update the PulseID column in the Topic
				Dictionary<string, object> updateItems = new Dictionary<string, object>();
				updateItems.Add("PulseID", pulseTopic);
				
				Dictionary<string, object> selectItems = new Dictionary<string, object>();
				selectItems.Add("TopicID", topicID);

                PulseTopicData pulseData = new PulseTopicData();
                pulseData.FeedbackTopicID = topicID;
                pulseData.FeedFilterID = filterParent;
                pulseData.FeedID = pulseTopic;
                pulseData.PageID = pageParent;
                pulseTopics.Add(pulseData);

                // Writes the new feed ID into the PulseID column of the Topic row with this ID.
                SqlHelpers.SqlUpdate(mFeedbackDB.ConnectionString, "Topic", updateItems, (string)null, "Topic.ID = @TopicID", selectItems);
			}
			return pulseTopics;
		}
		/// <summary>
		/// Convenience overload that supplies the Topic entity type and the default group rights.
		/// It returns the new feed ID, or Guid.Empty when pulseDB is null.
		/// </summary>
		public static Guid CreatePulseTopic(PulseDatabaseController pulseDB, string topicTitle, Guid? parentFeedID = null)
		{
			if (pulseDB == null)
			{
				return Guid.Empty;
			}

			Guid topicEntity = CreateTopicGroup(pulseDB);
			Guid pulseTopic;
			Guid feedFilterID;
			Guid pageParent;
			List<KeyValuePair<Guid, PulseAccessLevel>> groups = CreateDomainSecurityGroupSettings(pulseDB);
			bool isCreated = CreatePulseTopic(pulseDB, topicTitle, topicEntity, groups, out pulseTopic, out pageParent, out feedFilterID, parentFeedID);

			return isCreated ? pulseTopic : Guid.Empty;
		}
		/// <summary>
		/// Gives admins Owner, employees and customers Contributor, all users Commenter and
		/// anonymous Viewer. The result is passed on as groupDomainSecurity.
		/// </summary>
		public static List<KeyValuePair<Guid, PulseAccessLevel>> CreateDomainSecurityGroupSettings(PulseDatabaseController pulseDB)
		{
			Guid groupAdmin = pulseDB.GetAdminGroup();
			Guid groupAnonymous = pulseDB.GetAnonymousGroup();
			Guid groupAll = pulseDB.GetAllUsersGroup();
			Guid employeeGroup = pulseDB.GetEmployeesGroup();
			Guid customerGroup = pulseDB.GetCustomerGroup();
			List<KeyValuePair<Guid, PulseAccessLevel>> groups = new List<KeyValuePair<Guid, PulseAccessLevel>>(){new KeyValuePair<Guid,PulseAccessLevel>(groupAdmin, PulseAccessLevel.Owner),
                new KeyValuePair<Guid,PulseAccessLevel>(employeeGroup, PulseAccessLevel.Contributor),
                new KeyValuePair<Guid,PulseAccessLevel>(customerGroup, PulseAccessLevel.Contributor),
                new KeyValuePair<Guid,PulseAccessLevel>(groupAll, PulseAccessLevel.Commenter),
                new KeyValuePair<Guid,PulseAccessLevel>(groupAnonymous, PulseAccessLevel.Viewer)
                };
			return groups;
		}
		/// <summary>
		/// The IDs are generated before the null check, so the out values are always assigned, even
		/// when false is returned for a null pulseDB.
		/// </summary>
		public static bool CreatePulseTopic(PulseDatabaseController pulseDB, string topicTitle, Guid groupEntity, List<KeyValuePair<Guid, PulseAccessLevel>> groupDomainSecurity, out Guid feedID, out Guid pageID, out Guid filterID, Guid? parentFeedID = null)
		{
			pageID = Guid.NewGuid();
			feedID = Guid.NewGuid();
			filterID = Guid.NewGuid();
			if (pulseDB == null)
			{
				return false;
			}
			Guid secID = Guid.NewGuid();

			// The security row is inserted first because the feed, the group rights and the filter
			// all reference secID; the page and filter then reference feedID.
			pulseDB.InsertDomainSecurity(secID);
			pulseDB.InsertFeed(feedID, topicTitle, secID, groupEntity, parentFeedID);
			pulseDB.InsertPage(pageID, topicTitle, string.Empty, true, feedID);
			
			foreach (KeyValuePair<Guid, PulseAccessLevel> pair in groupDomainSecurity)
			{
				pulseDB.InsertDomainSecurityGroup(secID, pair.Key, (int)pair.Value);
			}
			
			pulseDB.InsertFeedFilter(filterID, topicTitle, string.Empty, feedID, secID, true, (int)PulseFeedFilterType.Default);

			return true;
		}
		
		/// <summary>
		/// Inserts each comment as an activity in its topic's filter and subscribes the author to
		/// the thread root. A comment whose topic was not imported is skipped.
		/// </summary>
		private void ImportComments(List<ImportCommentData> feedbackComments, List<PulseAccountData> accounts, List<PulseTopicData> topics)
		{
			//passed in comments are flattened all comment replies -> 1st level comment
			
			DateTime suppressNotifyDate = DateTime.Now;
			//sorting works as long as each comment repies to a "prior" comment... that is, an older comment cannot reply to a newer comment...
			//should only sort against comments or replies...
			//another sorting strategy would be something like a topological sort... create a tree graph and sort based on depth of the tree... but
			//its more work...

			feedbackComments.Sort(delegate(ImportCommentData a, ImportCommentData b) { return a.RowID.CompareTo(b.RowID); });
			
			// Maps feedback comment IDs to activity IDs so that a reply can find its parent's
			// activity.
			Dictionary<Guid, Guid> feedbackToPulse = new Dictionary<Guid,Guid>();
			// Per account, the thread roots it is already subscribed to.
			Dictionary<Guid, List<Guid>> userSubscriptions = new Dictionary<Guid, List<Guid>>();

			//topic dictionary
			//parent dictionary for tracking
			foreach (ImportCommentData commentData in feedbackComments)
			{
				PulseTopicData topic = topics.Find(delegate(PulseTopicData a) { return a.FeedbackTopicID == commentData.TopicID; });
				if (topic != null)
				{
					//insert each comment to pulse
					PulseAccountData account = null;
					// A comment without a user is posted by the anonymous account. A user Guid
					// that matches no imported account also falls back to anonymous.
					if (!commentData.UserGuid.HasValue)
					{
						account = AnonymousPulseAccount;
						commentData.UserGuid = AnonymousPulseAccount.FeedbackID;
					}
					else
					{
						account = accounts.Find(delegate(PulseAccountData a) { return a.FeedbackID == commentData.UserGuid.Value; }) ?? AnonymousPulseAccount;
					}
					

					//insert activity
					Guid pulseActivity = Guid.NewGuid();
					feedbackToPulse.Add(commentData.CommentID, pulseActivity);
					// Type 1 marks a first-level post and type 2 a reply.
					int postActivityType = 1;
					Guid parent = Guid.Empty;
					bool suppressNotify = false;
					if (commentData.ParentCommentID.HasValue)
					{
						postActivityType = 2;
						// TryGetValue leaves parent as Guid.Empty when the parent got no activity,
						// for example because its topic was not imported; the reply is then
						// skipped.
						feedbackToPulse.TryGetValue(commentData.ParentCommentID.Value, out parent);
						if (parent == Guid.Empty)
						{
							continue; 
						}
					}
					else
					{
						// Notification is suppressed for first-level posts only.
						suppressNotify = true;
					}

					// The last argument is true for every status except Closed.
					mPulseDB.InsertActivity(pulseActivity, account.AccountID, commentData.Timestamp, parent, commentData.Comment, postActivityType, topic.FeedFilterID, suppressNotify, (commentData.Status != CommentStatusEnum.Closed));
					mPulseDB.InsertActivityDelivery(pulseActivity, topic.FeedFilterID, true);

					//insert notifications for subscriptions - needed for correct behaviour in Pulse... but not to App:
					
					Guid originalActivity = pulseActivity;
					// After flattening, parent is the thread root, so a reply subscribes its
					// author to the root and a first-level post subscribes its author to itself.
					if (parent != Guid.Empty)
					{
						originalActivity = parent;
					}
					
					List<Guid> listUserSub = null;
					if (!userSubscriptions.TryGetValue(account.AccountID, out listUserSub))
					{
						listUserSub = new List<Guid>();
						userSubscriptions.Add(account.AccountID, listUserSub);
					}
					// Each account and root pair is inserted once. Example: a user posts root R
					// and then replies twice under R, which gives one subscription row for R.
					if (!listUserSub.Contains(originalActivity))
					{
						mPulseDB.InsertActivitySubscription(originalActivity, account.AccountID);
						listUserSub.Add(originalActivity);
					}
				}
			}
		}

		/// <summary>
		/// Rewrites reply chains so that every reply points directly at its first-level comment.
		/// Example: A is a root, B replies to A, C replies to B. For C, the walk finds B (stack
		/// [C,B]) and then A, which has no parent, so parent is A. C is changed to point to A, and
		/// B already does. For B, the walk finds A at once and nothing changes.
		/// </summary>
		private static void FlattenComments(List<ImportCommentData> feedbackComments)
		{
			List<ImportCommentData> commentReplies = feedbackComments.FindAll(delegate(ImportCommentData a) { return a.ParentCommentID.HasValue; });
			
			foreach(ImportCommentData commentReply in commentReplies)
			{
				ImportCommentData parent = null;
				Guid parentGuid = commentReply.ParentCommentID.GetValueOrDefault();
				List<ImportCommentData> stack = new List<ImportCommentData>();
				stack.Add(commentReply);
				do
				{
					// When a parent ID is not in the list, the walk stops and parent keeps the
					// last comment found.
					ImportCommentData found = feedbackComments.Find(delegate(ImportCommentData a) { return a.CommentID == parentGuid; });
					if (found != null)
					{
						parent = found;
					}
					if (found != null && found.ParentCommentID.HasValue)
					{
						parentGuid = found.ParentCommentID.Value;
						stack.Add(found);
					}
					else
					{
						parentGuid = Guid.Empty;
					}
				}
				while (parentGuid != Guid.Empty);

				// If not even the immediate parent exists, the reply is left as it is.
				if (parent == null)
				{
					continue;
				}
				
				//fix up reply records so that first level comments has a null parent... all subsequent comments will point to first level comment
				foreach (ImportCommentData comment in stack)
				if (comment.ParentCommentID != parent.CommentID)
				{
				// A comment equal to parent gets a null parent. This only happens when the chain
				// broke above it, which makes the highest comment found into a root.
				comment.ParentCommentID = (comment == parent) ? (Guid?)null : parent.CommentID;
				}
			}
		}
		
		/// <summary>
		/// Reads the comment rows into ImportCommentData. A DBNull or Guid.Empty ParentCommentID or
		/// UserGuid becomes null.
		/// </summary>
		private List<ImportCommentData> GetComments()
		{
			List<ImportCommentData> feedbackComments = new List<ImportCommentData>();
			List<Dictionary<string, object>> rows = mFeedbackDB.GetComments();
			foreach (Dictionary<string, object> row in rows)
			{
				object value = null;
				Guid parentCommentGuid = Guid.Empty;
				int rowID = (int)row["ID"];
				Guid commentGuid = (Guid)row["CommentID"];
				row.TryGetValue("ParentCommentID", out value);
				if (value != DBNull.Value) //null
				{
					parentCommentGuid = (Guid)value;
				}
				int topicID = (int)row["TopicID"];
				byte status = (byte)row["Status"];
				Guid userGuid = Guid.Empty;
				value = null;
				row.TryGetValue("UserGuid", out value);
				if (value != DBNull.Value) //null
				{
					userGuid = (Guid)value;
				}
				string comment = (string)row["Comment"];
				DateTime timeStamp = (DateTime)row["Timestamp"];
				feedbackComments.Add(new ImportCommentData() { Comment = comment, CommentID = commentGuid, ParentCommentID = (parentCommentGuid == Guid.Empty) ? null : new Guid?(parentCommentGuid), RowID = rowID, Status = status, Timestamp = timeStamp, TopicID = topicID, UserGuid = (userGuid == Guid.Empty) ? null : new Guid?(userGuid) });
			}
			return feedbackComments;
		}

		/// <summary>
		/// For each feedback help system, creates a Pulse help system, writes its feed ID back to
		/// the project setup keyed by LiveHelpKey, and gives an unnamed system a default name built
		/// from LiveHelpID.
		/// </summary>
		private List<PulseHelpSystem> ImportHelpSystems()
		{
			List<PulseHelpSystem> pulseSystems = new List<PulseHelpSystem>();
			List<FeedbackHelpSystem> systems = new List<FeedbackHelpSystem>(mFeedbackDB.GetHelpSystems().Values);
			foreach (FeedbackHelpSystem system in systems)
			{
				// Whether the name is empty is read before CreatePulseHelpSystem runs.
				bool updateDefaultName = string.IsNullOrEmpty(system.HelpSystemName);
				
				PulseHelpSystem pulseSystem = PulseDatabaseController.CreatePulseHelpSystem(system);
				
				mFeedbackDB.UpdateProjectSetupPulseFeed(system.LiveHelpKey, pulseSystem.FeedID);

				if (updateDefaultName)
				{
					string systemName = FeedbackHelpSystem.GetDefaultSystemName(system.LiveHelpID.ToString());
					mFeedbackDB.UpdateHelpSystemName(system.LiveHelpKey, systemName);
				}

				pulseSystems.Add(pulseSystem);
			}

			return pulseSystems;
		}
		
		/// <summary>
		/// Returns the existing "Topic" entity type and inserts one only when the lookup returns
		/// Guid.Empty, so repeated calls reuse a single row.
		/// </summary>
		public static Guid CreateTopicGroup(PulseDatabaseController pulseDB)
		{
			Guid topicID = pulseDB.GetEntityTypeID("Topic");
			if (topicID == Guid.Empty)
			{
				topicID = Guid.NewGuid();
				pulseDB.InsertEntityType(topicID, "Topic", "Topics", "topic");
			}
			
			return topicID;
		}
	}
}
