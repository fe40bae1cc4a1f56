/*
 * Serves the live help server's comment, pulse stream, synonyms-file and admin operations, reading
 * and writing the SQL database through DatabaseWrapper commands and SqlHelpers select, insert and
 * update calls. The comment readers build XML trees: each query fetches one level of comments
 * ordered by Timestamp, and the private readers call themselves once per comment ID to nest
 * replies under a Comments child. The public entry points that take a key or an ID first check the
 * live help key with ThrowOnKeyNotActivatedOrInvalid and throw LiveHelpServerException when it
 * returns false. The pulse methods map topics to pulse stream GUIDs. On a topic's first request
 * they create the help system's feed and the topic's pulse page, and store those IDs back in
 * ProjectSetup and Topic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data.Common;

using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.XmlKit;
using TELTATRO.WebServiceKit;
using TELTATRO.IndexingQueryKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LicensingKit;
using TELTATRO.LicensingKeyKit;
using System.Security.Cryptography;

namespace TELTATRO.LiveHelpServerKit
{
	//--------------------------------------------------------------------------

	public partial class LiveHelpServerController : Controller
	{
		//------------------------------------------------------------------------------
		#region comments functionality

		/// <summary>
		///   Returns list comments from given key and optionally filtered by status.
		///   <remarks>Null commentStatus indicates that all comments will be returned.</remarks>
		/// </summary>
		public XmlDocument GetComments(
            string liveHelpKey,
            CommentStatus? commentStatus,
            DateTime? fromDateTime,
            DateTime? toDateTime)
        {
            // The key check runs before any database work, so a bad key ends in a
            // LiveHelpServerException and never in an empty document.
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey)) {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

			// The root is LiveHelpComments and comments are added flat, one Comment per row, with
			// no reply nesting, unlike GetTopicComments.
			XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpComments />";
            XmlNode root = doc.DocumentElement;

			using(DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
			{
				db.Connect();
				using (DbCommand command = db.CreateCommand()) {

					// The three {n} slots take optional AND clauses. String.Format writes a null
					// argument as an empty string, so any filter left unset simply drops out of
					// the WHERE clause.
					String selectTemplate =
						@"
SELECT     Topic.TopicPath, Comment.UserGuid, Comment.Username, Comment.CommentID, Comment.ParentCommentID, Comment.Subject, Comment.Timestamp, 
                      Comment.Status, Comment.Comment
FROM         Comment INNER JOIN
                      Topic ON Comment.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
{0}{1}{2}
ORDER BY Comment.Timestamp
";

					String commentStatusString = null;
					String fromDateTimeString = null;
					String toDateTimeString = null;

					// A null commentStatus leaves status unfiltered, so comments of every status
					// are returned.
					if (commentStatus.HasValue) {
						commentStatusString = " AND (Comment.Status = @Status)";
						db.AddWithValue(command, "@Status", commentStatus);
					}
					// The time range is open at the start and closed at the end. With fromDateTime
					// 10:00 and toDateTime 11:00, a comment stamped exactly 10:00 is excluded and
					// one at 11:00 is included, so back-to-back windows never return a comment
					// twice.
					if (fromDateTime.HasValue) {
						fromDateTimeString = " AND (Comment.Timestamp > @FromDateTime)";
						db.AddWithValue(command, "@FromDateTime", fromDateTime.Value);
					}
					if (toDateTime.HasValue) {
						toDateTimeString = " AND (Comment.Timestamp <= @ToDateTime)";
						db.AddWithValue(command, "@ToDateTime", toDateTime.Value);
					}

					String commandText = String.Format(selectTemplate, commentStatusString, fromDateTimeString, toDateTimeString);
					// @LiveHelpKey is always bound, because the base WHERE clause references it
					// whatever optional filters are present.
					db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);
					command.CommandText = commandText;

					using (DbDataReader reader = command.ExecuteReader()) {

						// Read once per call, before the loop, and passed to FillCommentNode for
						// every row.
						bool anonymousCommentsEnabled = GetAnonymousCommentsEnabled(liveHelpKey);

						while (reader.Read()) {

                            XmlNode commentNode = root.AddChild("Comment");
                            FillCommentNode(commentNode, reader, anonymousCommentsEnabled);
                            // Each comment gets its own TopicPath because this flat listing spans
                            // every topic of the key.
                            commentNode.SetAttributeString("TopicPath", SqlHelpers.GetValueString(reader["TopicPath"]));

						}

					}
				}
			}

			return doc;

		}

		/// <summary>
		/// Builds one topic's reply tree with no status filtering. At each level it selects
		/// comments whose ParentCommentID matches, or IS NULL at the top level, then recurses with
		/// each comment's ID to gather that comment's replies.
		/// </summary>
		private XmlNode GetAllTopicComments(
            string liveHelpKey,
            string topicPath,
            string parentCommentID)
		{

			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<Comments />";
			XmlNode passedNode = doc.DocumentElement;

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("LiveHelpKey", liveHelpKey);
			dictionary.Add("TopicPath", topicPath);
			string whereString = "LiveHelpKey = @LiveHelpKey AND TopicPath = @TopicPath AND ParentCommentID";

			// SQL equality never matches NULL, so top-level comments need the IS NULL form rather
			// than a bound parameter.
			if (parentCommentID == null) {
				whereString += " IS NULL";
			} else {
				whereString += " = @ParentCommentID";
				dictionary.Add("ParentCommentID", parentCommentID);
			}

			bool anonymousCommentsEnabled = GetAnonymousCommentsEnabled(liveHelpKey);

			// Rows are ordered by Timestamp, so at every level of the tree replies appear oldest
			// first.
			List<Dictionary<string, object>> results = SqlHelpers.SqlSelect(
				ConnectionString,
                "(Comment INNER JOIN Topic ON Comment.TopicID = Topic.ID) INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID",
				"UserGuid, Username, CommentID, ParentCommentID, Subject, Timestamp, Status, Comment",
                whereString,
                dictionary,
				null,
                "Timestamp");

			foreach (Dictionary<string, object> row in results) {

                XmlNode commentNode = passedNode.AddChild("Comment");
                FillCommentNode(commentNode, row, anonymousCommentsEnabled);

				Guid commentID = SqlHelpers.GetValueGuid(row, "CommentID");
				// The child call returns a detached Comments root whose InnerXml is empty when
				// there are no replies, so leaf comments get no empty Comments element. Copying
				// through InnerXml carries the markup across documents.
				String childComments = GetAllTopicComments(liveHelpKey, topicPath, commentID.ToString()).InnerXml;
				if (!String.IsNullOrEmpty(childComments)) {
					XmlNode childNode = commentNode.AddChild("Comments");
					childNode.InnerXml = childComments;
				}
			}

			return passedNode;
		}

        /// <summary>
        /// Passes checkExpired as false, so expired comments are still returned.
        /// </summary>
        public XmlDocument GetTopicComments(string tid, string userGuid, string userName)
        {
            return GetTopicComments(tid, userGuid, userName, false);
        }

		/// <summary>
		///   Returns comments on a topic.
		/// </summary>
		public XmlDocument GetTopicComments(string tid, string userGuid, string userName, bool checkExpired)
		{
			// tid is resolved to the key through GetLiveHelpKey and to the topic path through
			// GetTopicPath before the query is built.
			String liveHelpKey = GetLiveHelpKey(tid);
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey)) {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

			// A null or empty userGuid stays Guid.Empty, which the screening below treats as an
			// anonymous viewer known only by userName. A non-empty string that is not a GUID makes
			// the Guid constructor throw.
			Guid userGuidValue = Guid.Empty;
			if (!String.IsNullOrEmpty(userGuid)) {
				userGuidValue = new Guid(userGuid);
			}

			String topicPath = GetTopicPath(tid);

			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<LiveHelpComments />";
			// Starts the recursion at the top level with a null parent and places the resulting
			// Comment elements under LiveHelpComments.
			doc.DocumentElement.InnerXml =
				GetTopicComments(liveHelpKey, topicPath, userGuidValue, userName, null, checkExpired).InnerXml;

			return doc;
		}

		/// <summary>
		/// Works like GetAllTopicComments but returns only what the viewer may see. Approved
		/// comments always appear. UnderReview comments appear only when filtered comments are
		/// enabled for the key and this viewer wrote them.
		/// </summary>
		private XmlNode GetTopicComments(
            string liveHelpKey,
            string topicPath,
			Guid userGuid,
			string userName,
			string parentCommentID,
            bool checkExpired)
		{
			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<Comments />";
			XmlNode passedNode = doc.DocumentElement;

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("LiveHelpKey", liveHelpKey);
			dictionary.Add("TopicPath", topicPath);
			string whereString = "LiveHelpKey = @LiveHelpKey AND TopicPath = @TopicPath AND ParentCommentID";
			if (parentCommentID == null) {
				whereString += " IS NULL";
			} else {
				whereString += " = @ParentCommentID";
				dictionary.Add("ParentCommentID", parentCommentID);
			}

			// With filtered comments off, only Approved rows are fetched. With it on, UnderReview
			// rows are fetched as well and then screened per viewer inside the loop.
			bool filteredCommentsEnabled = GetFilteredCommentsEnabled(liveHelpKey);

			if (!filteredCommentsEnabled) {
				whereString += " AND Status = @Status";
				dictionary.Add("Status", CommentStatus.Approved);
			} else {
				whereString += " AND (Status = @Status1 OR Status = @Status2)";
				dictionary.Add("Status1", CommentStatus.Approved);
				dictionary.Add("Status2", CommentStatus.UnderReview);
			}

			// Expiry applies only when the caller asks for it and the project setup enables it.
			// With 30 days configured, @ExpireDate is now minus 30 days, and only comments stamped
			// at or after that moment are kept.
			if (checkExpired) {
				bool checkCommentExpiration = GetProjectSetupExpireComments(liveHelpKey);
				if (checkCommentExpiration) {
					int checkCommentExpirationDays = GetProjectSetupExpireCommentsAfterDays(liveHelpKey);
					whereString += " AND (Timestamp >= @ExpireDate)";
					dictionary.Add("ExpireDate", DateTime.Now.Subtract(new TimeSpan(checkCommentExpirationDays, 0, 0, 0)));
				}
			}

			bool anonymousCommentsEnabled = GetAnonymousCommentsEnabled(liveHelpKey);

			List<Dictionary<string, object>> results = SqlHelpers.SqlSelect(
				ConnectionString,
                "(Comment INNER JOIN Topic ON Comment.TopicID = Topic.ID) INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID",
				"UserGuid, Username, Status, CommentID, ParentCommentID, Subject, Timestamp, Comment",
				whereString,
				dictionary,
				null,
				"Timestamp");

			foreach (Dictionary<string, object> row in results) {

				Guid rowUserGuid = SqlHelpers.GetValueGuid(row, "UserGuid");
				string rowUserName = SqlHelpers.GetValueString(row, "Username");
				// A missing Status reads as -1, which equals neither Approved nor UnderReview, so
				// such a row bypasses the screening below.
				CommentStatus rowStatus = (CommentStatus)SqlHelpers.GetValueInt(row, "Status", -1);

				// A signed-in viewer (non-empty userGuid) sees an UnderReview row only when the
				// GUIDs are equal. An anonymous viewer sees it only when anonymous comments are
				// enabled and the row's Username equals userName.
				if (filteredCommentsEnabled && (rowStatus == CommentStatus.UnderReview)) {
					if (userGuid != Guid.Empty) {
						if (userGuid != rowUserGuid) {
							// A skipped comment's replies are skipped with it, since the recursion
							// only descends through comments that were added.
							continue;
						}
					} else {
						if (!anonymousCommentsEnabled || userName != rowUserName) {
							continue;
						}
					}
				}

                XmlNode commentNode = passedNode.AddChild("Comment");
                FillCommentNode(commentNode, row, anonymousCommentsEnabled);

				Guid commentID = SqlHelpers.GetValueGuid(row, "CommentID");
				// Each level reapplies the same status, viewer and expiry rules to the replies.
				String childComments = GetTopicComments(liveHelpKey, topicPath, userGuid, userName, commentID.ToString(), checkExpired).InnerXml;
				if (!String.IsNullOrEmpty(childComments)) {
					XmlNode childNode = commentNode.AddChild("Comments");
					childNode.InnerXml = childComments;
				}
			}

			return passedNode;
		}
		#endregion

    	#region pulse functions

		/// <summary>
		/// Returns the correct pulsestream guid for a given tid.
		/// </summary>
		/// <param name="tid">The tid to retrieve the pulsestream guid for.</param>
		/// <returns>The pulsestream guid for the given tid.</returns>
		public Guid GetPulseStreamID(string tid)
        {
            // The decrypted tid yields the live help key and the topic path, which together select
            // the Topic row.
            LiveHelpTopicDecryptedId topicId = new LiveHelpTopicDecryptedId(tid);
            string liveHelpKey = topicId.Key;
            string topicPath = topicId.Topic;

            Dictionary<string, Object> dictionary = new Dictionary<string, object>();
            dictionary.Add("LiveHelpKey", liveHelpKey);
            dictionary.Add("TopicPath", topicPath);
            string whereString = "LiveHelpKey = @LiveHelpKey AND TopicPath = @TopicPath";

            List<Dictionary<string, Object>> results = SqlHelpers.SqlSelect(
                ConnectionString,
                "Topic INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID",
                "Topic.ID, PulseID, TopicTitle",
                whereString,
                dictionary,
                null,
                null);

            int topicID = 0;
            Guid pulseID = Guid.Empty;
            string topicTitle = null;
            // With no matching topic the method returns Guid.Empty and creates nothing. When rows
            // do match, only the first one is used.
            if(results.Count > 0) {
                Dictionary<string, Object> topicInfo = results[0];
                topicID = SqlHelpers.GetValueInt(topicInfo, "ID", 0);
                pulseID = SqlHelpers.GetValueGuid(topicInfo, "PulseID");
                topicTitle = SqlHelpers.GetValueString(topicInfo, "TopicTitle");

                // Pulse pages are created on demand. Once a topic's PulseID is stored, later calls
                // return it instead of creating another page.
                if (pulseID == Guid.Empty) {

                    // create the pulse page
                    pulseID = CreatePulsePage(liveHelpKey, topicPath, topicTitle);

                    // save it in the topics table
                    UpdateTopicPulseID(topicID, pulseID);

                }
            }

            return pulseID;
        }
        
        /// <summary>
        /// Writes the PulseID column of the Topic row whose ID equals topicID.
        /// </summary>
        private void UpdateTopicPulseID(int topicID, Guid pulseID)
        {
            Dictionary<string, Object> columns = new Dictionary<string, Object>();
            columns.Add("PulseID", pulseID);
            Dictionary<string, Object> parameters = new Dictionary<string, Object>();
            parameters.Add("TopicID", topicID);
            string whereString = "Topic.ID = @TopicID";
            SqlHelpers.SqlUpdate(
                ConnectionString,
                "Topic",
                columns,
                null,
                whereString,
                parameters);
        }

		/// <summary>
		/// Returns the correct pulsestream guid for a given liveHelpKey and id.
		/// </summary>
		/// <param name="liveHelpKey">The key of the help system.</param>
		/// <param name="id">The id to retrieve the pulsestream guid for.</param>
		/// <returns>The pulsestream guid.</returns>
		public Guid GetPulseStreamID(string liveHelpKey, int id)
		{
            // Stays Guid.Empty when no topic with this ID belongs to the key. A null PulseID also
            // yields Guid.Empty, the default passed to GetSafeDBValue.
            Guid result = Guid.Empty;
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
			{
				db.Connect();
				using (DbCommand command = db.CreateCommand())
				{
					// The join to ProjectSetup ties the ID to the key, so a topic ID that belongs
					// to another help system returns no row.
					command.CommandText =
                        "SELECT Topic.PulseID FROM Topic INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID WHERE ProjectSetup.LiveHelpKey = @LiveHelpKey AND Topic.ID = @ID";
					command.CommandType = System.Data.CommandType.Text;
					db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);
					db.AddWithValue(command, "@ID", id);

					using (DbDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
                            result = SqlHelpers.GetSafeDBValue<Guid>(reader["PulseID"], Guid.Empty);
						}
					}
				}
			}
            return result;
		}

        /// <summary>
        /// Organized flow for creating a PulseHelpSystem, if needed, and returning the newly created stream id.
        /// </summary>
        private Guid CreatePulsePage(string liveHelpKey, string topicPath, string title)
        {
            // The instance controller is what CreatePulseTopic receives, while the static
            // CreatePulseHelpSystem call relies on the shared controller set up by InitShared.
            // Both use the same server, database names and credentials.
            PulseDatabaseController pulseController = new PulseDatabaseController(mServer, mConfiguration.DatabaseName, mConfiguration.PulseDatabaseName, mUsername, mPassword);

            // make sure the pulse database controller is set
            PulseDatabaseController.InitShared(mServer, mConfiguration.DatabaseName, mConfiguration.PulseDatabaseName, mUsername, mPassword);

            FeedbackHelpSystem helpSystem = GetHelpSystem(liveHelpKey);
            Guid? feedID = null;
            // Each help system gets one feed. When PulseFeedID is empty, a new feed is created and
            // its ID is written to ProjectSetup, so later topics of the same system reuse that
            // feed.
            if (!helpSystem.PulseFeedID.HasValue) {
                PulseHelpSystem ps = PulseDatabaseController.CreatePulseHelpSystem(helpSystem);

                // set the hs record pulsefeedid
                UpdateProjectSetupPulseFeed(liveHelpKey, ps.FeedID);

                feedID = ps.FeedID;
            } else {
                feedID = helpSystem.PulseFeedID;
            }

            // Returns the GUID from CreatePulseTopic, which GetPulseStreamID then stores as the
            // topic's PulseID.
            return FeedbackConversionController.CreatePulseTopic(pulseController, title, feedID);
        }

        /// <summary>
        /// Text that is not a GUID returns null rather than throwing; anything else defers to the
        /// Guid overload.
        /// </summary>
        public string GetTopicPathByStreamID(string streamID)
        {
            Guid g = Guid.Empty;
            if (!Guid.TryParse(streamID, out g))
                return null;

            return GetTopicPathByStreamID(g);
        }

        /// <summary>
        /// Returns the topicPath of a live help topic based on pulse stream id.
        /// </summary>
        /// <param name="streamID">The stream id to retrieve the topicPath for.</param>
        /// <returns>The TopicPath if found, otherwise null.</returns>
        public string GetTopicPathByStreamID(Guid streamID)
        {
            // Stays null when no topic has this PulseID. If several rows match, the while loop
            // leaves the path of the last row read.
            string topicPath = null;
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    string commandText =
                        @"
SELECT     Topic.TopicPath
FROM         Topic
WHERE     (PulseID = @PulseID)
";

                    command.CommandText = commandText;
                    db.AddWithValue(command, "PulseID", streamID);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            topicPath = SqlHelpers.GetValueString(reader["TopicPath"]);
                        }

                    }
                }
            }
            return topicPath;
        }

        /// <summary>
        /// Returns null for an unparsable ID or an unknown page. Otherwise it passes the page's
        /// FeedID on as the stream ID to look up.
        /// </summary>
        public string GetTopicPathByPageID(string pageID)
        {
            Guid g = Guid.Empty;
            if (!Guid.TryParse(pageID, out g))
                return null;

            PulsePage page = PulseDatabaseController.Shared.GetPage(g);
            if (page == null)
                return null;

            return GetTopicPathByStreamID(page.FeedID);
        }

		/// <summary>
		/// Builds the reply tree beneath one comment across all topics of the key, with the same
		/// Approved and UnderReview screening as the topic reader. Each Comment also carries
		/// TopicPath and TopicTitle because the query is not limited to one topic.
		/// </summary>
		private XmlNode GetChildComments(
			string liveHelpKey,
			Guid userGuid,
			string userName,
			string parentCommentID)
		{
			// A null parent is rejected here, since this reader has no top-level case.
			if(parentCommentID == null) {
				throw new LiveHelpServerException(S.Get(11, "Parent comment ID was not supplied."));
			}

			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<Comments />";
			XmlNode passedNode = doc.DocumentElement;

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("LiveHelpKey", liveHelpKey);
			dictionary.Add("ParentCommentID", parentCommentID);
			string whereString = "LiveHelpKey = @LiveHelpKey AND ParentCommentID = @ParentCommentID";

			bool filteredCommentsEnabled = GetFilteredCommentsEnabled(liveHelpKey);

			if(!filteredCommentsEnabled) {
				whereString += " AND Status = @Status";
				dictionary.Add("Status", CommentStatus.Approved);
			} else {
				whereString += " AND (Status = @Status1 OR Status = @Status2)";
				dictionary.Add("Status1", CommentStatus.Approved);
				dictionary.Add("Status2", CommentStatus.UnderReview);
			}

			bool anonymousCommentsEnabled = GetAnonymousCommentsEnabled(liveHelpKey);

			List<Dictionary<string, object>> results = SqlHelpers.SqlSelect(
				ConnectionString,
                "(Comment INNER JOIN Topic ON Comment.TopicID = Topic.ID) INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID",
                "TopicPath, TopicTitle, UserGuid, Username, Status, CommentID, ParentCommentID, Subject, Timestamp, Comment",
				whereString,
				dictionary,
				null,
				"Timestamp");

			foreach (Dictionary<string,object> row in results) {

				Guid rowUserGuid = SqlHelpers.GetValueGuid(row, "UserGuid");
				string rowUserName = SqlHelpers.GetValueString(row, "Username");
				// A missing Status reads as -1 and so escapes the UnderReview screening.
				CommentStatus rowStatus = (CommentStatus)SqlHelpers.GetValueInt(row, "Status", -1);

				// Same viewer rules as the topic reader: matching GUID for signed-in viewers,
				// matching name plus anonymous comments enabled otherwise.
				if(filteredCommentsEnabled && (rowStatus == CommentStatus.UnderReview)) {
					if (userGuid != Guid.Empty) {
						if (userGuid != rowUserGuid) {
							continue;
						}
					} else {
						if (!anonymousCommentsEnabled || userName != rowUserName) {
							continue;
						}
					}
				}

                XmlNode commentNode = passedNode.AddChild("Comment");
                FillCommentNode(commentNode, row, anonymousCommentsEnabled);
        		commentNode.SetAttributeString("TopicPath", SqlHelpers.GetValueString(row, "TopicPath"));
				commentNode.SetAttributeString("TopicTitle", SqlHelpers.GetValueString(row, "TopicTitle"));

				Guid commentID = SqlHelpers.GetValueGuid(row, "CommentID");
				// The viewer identity is passed down so every level of replies is screened the
				// same way.
				String childComments = GetChildComments(liveHelpKey, userGuid, userName, commentID.ToString()).InnerXml;
				if(!String.IsNullOrEmpty(childComments)) {
					XmlNode childNode = commentNode.AddChild("Comments");
					childNode.InnerXml = childComments;
				}
			}

			return passedNode;
		}

		/// <summary>
		/// Deletes every descendant of a comment under the key, though not the comment itself. It
		/// reads the IDs of the direct replies, deletes those rows, then recurses on each ID to
		/// remove the next level.
		/// </summary>
		private void DeleteChildComments(String liveHelpKey, Guid parentCommentID)
		{

			// IDs are gathered before the DELETE, because once the reply rows are gone they can no
			// longer be read to find their own children.
			List<Guid> childComments = new List<Guid>();

			using(DatabaseWrapper db = new DatabaseWrapper(ExecContext, mServer, mDatabase, mUsername, mPassword))
			{
				db.Connect();
				using (DbCommand command = db.CreateCommand())
				{
					command.CommandText =
						@"
SELECT     Comment.CommentID
FROM         Comment INNER JOIN
                      Topic ON Comment.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND (Comment.ParentCommentID = @ParentCommentID)
";
					db.AddWithValue(command, "LiveHelpKey", liveHelpKey);
					db.AddWithValue(command, "ParentCommentID", parentCommentID);

					using (DbDataReader reader = command.ExecuteReader()) {
						if (reader.HasRows) {
							while (reader.Read()) {
								Guid commentID = SqlHelpers.GetSafeDBValue<Guid>(reader["CommentID"], Guid.Empty);
								childComments.Add(commentID);
							}
						} else {
							// With no replies there is nothing to delete at this level, so the
							// method returns before issuing the DELETE, which also ends the
							// recursion.
							return;
						}
					}
				}
				using (DbCommand command = db.CreateCommand()) {
					command.CommandText =
						@"
DELETE FROM Comment
FROM         Comment INNER JOIN
                      Topic ON Comment.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND 
                      (Comment.ParentCommentID = @ParentCommentID)
";
					db.AddWithValue(command, "LiveHelpKey", liveHelpKey);
					db.AddWithValue(command, "ParentCommentID", parentCommentID);
					command.ExecuteNonQuery();
				}
			}

			// Runs after the connection is disposed, so each recursive level opens its own
			// connection, and the recursion depth equals the depth of the reply tree.
			foreach(Guid childCommentID in childComments) {
				DeleteChildComments(liveHelpKey, childCommentID);
			}
        }
		#endregion

		#region search synonyms functionality

		/// <summary>
		/// If the updated since parameter is set to DateTime.MinValue, will return the synonyms file.
		/// Otherwise, will attempt to check the last update time and only return the synonym file
		/// if it has been updated since the given date.
		/// </summary>
		/// <param name="pid">The id used to look up the key of the project map.</param>
		/// <param name="updatedSince">The date in which to check for updates.</param>
		/// <returns>Null if DateTime.MinValue is not used and the synonym file has not been updated
		/// since the given date. Otherwise returns the SynonymsFile.</returns>
		public XmlDocument GetSynonymsFile(string pid, DateTime updatedSince)
		{
			// pid is resolved to the key through GetLiveHelpKey before the key check.
			string liveHelpKey = GetLiveHelpKey(pid);
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey)) {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

			XmlDocument doc = new XmlDocument();
			doc.InnerXml = "<MadCapSynonyms />";

			string whereString = "LiveHelpKey = @LiveHelpKey";
			Dictionary<string, Object> dictionary = new Dictionary<string, object>();
			dictionary.Add("LiveHelpKey", liveHelpKey);

			// With a real date the default document is dropped, so the result is null unless a row
			// updated strictly after that date exists. With DateTime.MinValue an empty root is
			// returned even when no synonyms are stored.
			if (updatedSince != DateTime.MinValue) {
				doc = null;
				whereString += " AND LastUpdated > @LastUpdated";
				dictionary.Add("LastUpdated", updatedSince);
			}

			List<Dictionary<string, Object>> results = SqlHelpers.SqlSelect(
				ConnectionString,
				"Synonym INNER JOIN ProjectSetup ON Synonym.ProjectSetupID = ProjectSetup.ID",
				"SynonymsFile, LastUpdated",
				whereString,
				dictionary);

			// Only the first row is used. The stored text replaces the default document, and
			// LastUpdated is added as an attribute through DateTime.ToString, whose format follows
			// the current culture.
			if (results.Count > 0) {
				string synonymsFile = SqlHelpers.GetValueString(results[0], "SynonymsFile");
				DateTime lastUpdated = SqlHelpers.GetValueDateTime(results[0], "LastUpdated");
				doc = new XmlDocument();
				doc.LoadXml(synonymsFile);
				XmlNodeWrapper.SetAttribute(doc.DocumentElement, "LastUpdated", lastUpdated.ToString());
			}
			return doc;
		}
        
        /// <summary>
        /// Returns a page of pulse search results in a json formatted string.
        /// </summary>
        /// <param name="userId">The user id to be used for collecting context data.</param>
        /// <param name="pid">PulseID - used to lookup PulseFeedID</param>
        /// <param name="searchQuery">The query to be passed to the pulse search.</param>
        /// <returns>A string containing the results of the search for the given query.</returns>
        public string GetPulseSearchResults(Guid userId, string pid, string searchQuery, int pageSize, int pageIndex)
        {
            // Same key resolution and check as GetSynonymsFile.
            string liveHelpKey = GetLiveHelpKey(pid);
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            // A help system with no PulseFeedID passes Guid.Empty through GetValueOrDefault rather
            // than throwing.
            FeedbackHelpSystem helpSystem = GetHelpSystem(liveHelpKey);

            // execute the query
            PulseActivitySet results = PulseDatabaseController.Shared.GetSystemSearchResults(userId, helpSystem.PulseFeedID.GetValueOrDefault(), searchQuery, pageSize, pageIndex);

            // operation for serializing to json
            System.Web.Script.Serialization.JavaScriptSerializer jSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The whole result set is serialized with JavaScriptSerializer, and the JSON text is
            // returned as is.
            string jsonString = jSerializer.Serialize(results);

            return jsonString;
        }

		/// <summary>
		/// Inserts or updates the synonyms file.
		/// </summary>
		/// <param name="doc">The synynoms file.</param>
		public void SetSynonymsFile(string liveHelpKey, XmlDocument doc)
		{
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey)) {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

			// The project setup ID is used to find any existing Synonym row; an id of 0 below
			// means none was found.
			int projectSetupID = AcquireProjectSetupID(liveHelpKey);

			Dictionary<string, object> sqlParms = new Dictionary<string, object>();
			sqlParms.Add("ProjectSetupID", projectSetupID);
			
			List<Dictionary<string, object>> results = SqlHelpers.SqlSelect(
				ConnectionString,
				"Synonym",
				"ID",
				"ProjectSetupID = @ProjectSetupID",
				sqlParms);

			int id = 0;
			if (results.Count > 0) {
				id = SqlHelpers.GetValueInt(results[0], "ID", 0);
			}

			Dictionary<string, object> dict = new Dictionary<string,object>();

			// must truncate milliseconds before storing - since it isn't supported.
			DateTime now = DateTime.Now;
			// Rebuilds the value from whole fields, so 14:05:09.873 becomes 14:05:09. This
			// constructor leaves the result's Kind as Unspecified.
			now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
			dict.Add("LastUpdated", now);
			
			// An insert carries ProjectSetupID, while an update matches on it, so this method
			// keeps a single Synonym row per project setup.
			if (id == 0) {
				dict.Add("ProjectSetupID", projectSetupID);
				dict.Add("SynonymsFile", doc.OuterXml);
				SqlHelpers.SqlInsert(ConnectionString, "Synonym", dict);
			} else {
				dict.Add("SynonymsFile", doc.OuterXml);
				Dictionary<string, object> whereParms = new Dictionary<string, object>();
				whereParms.Add("ProjectSetupID", projectSetupID);
				SqlHelpers.SqlUpdate(
					ConnectionString, 
					"Synonym",
					dict,
					null,
					"ProjectSetupID = @ProjectSetupID",
					whereParms);
			}
		}
		#endregion

        /// <summary>
        /// Stores only the hash from HashAlgorithmWrapper. The UPDATE has no WHERE clause, so it
        /// writes every row of Admin.
        /// </summary>
        public void SetServerPassword(string password)
        {
            using (DatabaseWrapper db = new DatabaseWrapper(ExecContext, mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    command.CommandText =
                        @"
UPDATE    Admin
SET              ServerPassword = @ServerPassword
";
                    String hash = HashAlgorithmWrapper.ComputeHash(password);
                    db.AddWithValue(command, "ServerPassword", hash);
                    command.ExecuteNonQuery();

                }

            }
        }

        /// <summary>
        /// Hashes the candidate password with the same HashAlgorithmWrapper used by
        /// SetServerPassword and compares the result with the stored hash.
        /// </summary>
        public bool ValidateServerPassword(string password)
        {
            using (DatabaseWrapper db = new DatabaseWrapper(ExecContext, mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    command.CommandText =
                        @"
SELECT     ServerPassword
FROM         Admin
";
                    db.AddWithValue(command, "ServerPassword", password);
                    // ExecuteScalar returns the first column of the first row, so only one Admin
                    // row is compared. With no row it returns null and the result is false.
                    String dbPassword = (String)command.ExecuteScalar();
                    String hash = HashAlgorithmWrapper.ComputeHash(password);
                    bool result = (dbPassword != null && hash == dbPassword);
                    return result;
                }
            }
        }

        /// <summary>
        /// Deletes every help system through DeleteHelpSystem and keeps going after a failure so
        /// the rest are still attempted. If any deletion failed, only the last caught exception is
        /// rethrown after the loop.
        /// </summary>
        public void ClearData()
        {
            // The loop runs over a list built before any deletion starts.
            List<FeedbackHelpSystem> systems = GetHelpSystems().Values.ToList();
            Exception error = null;
            foreach (FeedbackHelpSystem system in systems) {
                try {
                    DeleteHelpSystem(system);
                } catch (Exception ex) {
                    error = ex;
                }
            }
            if (error != null) {
                throw error;
            }
        }

        /// <summary>
        /// Empties the tables in order on one connection. An exception stops the sequence, leaving
        /// every table after the failing statement unchanged.
        /// </summary>
        public void ClearAllData()
        {
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                // projectsetup first due to cascade deleting all other data
                using (DbCommand command = db.CreateCommand()) {
                    command.CommandText = "DELETE ProjectSetup";
                    command.ExecuteNonQuery();
                }

                // These tables are cleared by their own statements after ProjectSetup.
                using (DbCommand command = db.CreateCommand()) {
                    command.CommandText = "DELETE UserProfile";
                    command.ExecuteNonQuery();
                }

                using (DbCommand command = db.CreateCommand()) {
                    command.CommandText = "DELETE SearchTerm";
                    command.ExecuteNonQuery();
                }

                using (DbCommand command = db.CreateCommand()) {
                    command.CommandText = "DELETE SearchStem";
                    command.ExecuteNonQuery();
                }

                using (DbCommand command = db.CreateCommand()) {
                    command.CommandText = "DELETE SearchQuery";
                    command.ExecuteNonQuery();
                }

                using (DbCommand command = db.CreateCommand()) {
                    command.CommandText = "DELETE Synonym";
                    command.ExecuteNonQuery();
                }

            }
        }
	}

	//--------------------------------------------------------------------------
}
