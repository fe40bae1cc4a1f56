/*
 * Records and reports help-topic usage per key, clears chosen parts of that data, and runs user
 * registration and activation. GetAverageRating, LogTopic, LogSearch, the reset and delete methods
 * and GetRegisteredUsers first check the key, and throw LiveHelpServerException when
 * ThrowOnKeyNotActivatedOrInvalid returns false. The logging methods write rows to TopicView,
 * BrowserStats, OperatingSystemStats and Search, and may send notifications; the reset methods
 * delete or null out those rows, limited by joins back to ProjectSetup. Registration works in two
 * steps: StartActivateUser or UpdateUserProfile puts a profile into PendingActivation and sends an
 * activation email, then FinishActivateUser, given the SecretGuid, marks it Approved. Every query
 * uses the shared ConnectionString, or the mServer, mDatabase, mUsername and mPassword fields
 * through a new DatabaseWrapper per call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Xml;
using System.Net;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Security.Cryptography;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.SqlKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyKit;

namespace TELTATRO.LiveHelpServerKit
{
    public partial class LiveHelpServerController : Controller
    {
        #region GetAverageRating

        /// <summary>
        /// Returns a LiveHelpTopicRating element with the average and count of all ratings for one
        /// topic under one key. The key and the topic path both come from the tid, so one tid names
        /// exactly one topic.
        /// </summary>
        public XmlDocument GetAverageRating(string tid)
        {
            string liveHelpKey = GetLiveHelpKey(tid);

            // Verify the key is correct and activated
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // The topic path is taken from the same tid the key came from; both values filter the
            // join below.
            string topicPath = GetTopicPath(tid);

            // Build the XML Document
            XmlDocument doc = new XmlDocument();
            // The root element always exists, so a caller gets a valid document even when the
            // topic has no ratings.
            doc.InnerXml = "<LiveHelpTopicRating />";
            XmlNode node = doc.DocumentElement;

            // Populate the data
            Dictionary<string, object> where = new Dictionary<string, object>();
            where.Add("LiveHelpKey", liveHelpKey);
            where.Add("TopicPath", topicPath);

            // The ratings are cast to float before AVG, because AVG over integers gives an integer
            // in SQL Server. For example, ratings 4 and 5 average to 4.5 here, where the plain
            // integer average would be 4.
            List<Dictionary<string, object>> results = SqlHelpers.SqlSelect(
                ConnectionString,
                "(Topic INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID) INNER JOIN Rating ON Rating.TopicID = Topic.ID",
                "AVG(CAST(Rating as float)) AS Average, Count(Rating) as RatingCount",
                "LiveHelpKey = @LiveHelpKey AND TopicPath = @TopicPath",
                where
            );

            // An aggregate query with no GROUP BY returns a single row even when no ratings match,
            // so this check is mainly a guard on the helper's result.
            if (results.Count > 0)
            {
                // -1 is passed as the fallback for both values, and it serves as the "no average"
                // marker tested below.
                double average = SqlHelpers.GetValueDouble(results[0], "Average", -1);
                int ratingCount = SqlHelpers.GetValueInt(results[0], "RatingCount", -1);
                // When the average equals the -1 fallback, neither attribute is written and the
                // caller receives a bare element. RatingCount is only written together with
                // AverageRating.
                if (average != -1)
                {
                    // The double is written as an attribute through the overload that takes a
                    // double, so the value is not formatted here.
                    node.SetAttribute("AverageRating", average);
                    node.SetAttribute("RatingCount", ratingCount);
                }
            }

            return doc;
        }    

        #endregion

        #region Usage Statistics Data Methods

        #region Getter methods

        /// <summary>
        /// Counts the Rating rows for one topic. The lower time bound is exclusive and the upper
        /// bound inclusive, and a null bound drops that condition, so both null counts all the
        /// topic's ratings.
        /// </summary>
        private int GetFeedbackCount(int topicID, DateTime? fromDateTime, DateTime? toDateTime)
        {
            // Stays 0 when the query returns no rows.
            int count = 0;

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("TopicID", topicID);
            // Built below from the fixed topic filter plus any time-range clauses.
            string where = null;

            // A null clause turns into nothing in string.Format, so a missing bound adds no text
            // to the WHERE clause.
            string fromWhere = null;
            string toWhere = null;
            if (fromDateTime != null)
            {
                // Strictly greater than: a rating stamped exactly at fromDateTime is left out, so
                // back-to-back ranges such as (a, b] and (b, c] never count a row twice.
                fromWhere = " AND Timestamp > @FromDateTime";
                // Each parameter is added only when its clause is added, so the parameter set
                // always matches the placeholders in the WHERE text.
                param.Add("FromDateTime", fromDateTime.Value);
            }
            if (toDateTime != null)
            {
                // Inclusive upper bound, the other half of the (from, to] range.
                toWhere = " AND Timestamp <= @ToDateTime";
                param.Add("ToDateTime", toDateTime.Value);
            }

            // Both bounds set gives "TopicID = @TopicID AND Timestamp > @FromDateTime AND
            // Timestamp <= @ToDateTime"; only toDateTime set gives "TopicID = @TopicID AND
            // Timestamp <= @ToDateTime".
            StringBuilder sb = new StringBuilder();
            sb.Append("TopicID = @TopicID");
            sb.Append(string.Format("{0}{1}", fromWhere, toWhere));
            where = sb.ToString();

            // COUNT(1) is named Count so the value can be read back by column name below.
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(ConnectionString,
                "Rating",
                "COUNT(1) AS Count",
                where,
                param
            );
            if (rows.Count > 0)
            {
                // 0 is the fallback given to the getter here.
                count = SqlHelpers.GetValueInt(rows[0], "Count", 0);
            }

            return count;
        }

        /// <summary>
        /// Counts the TopicView rows for one topic in the range (from, to], with the same optional
        /// bounds as the feedback counter.
        /// </summary>
        private int GetTopicViewCount(int topicID, DateTime? fromDateTime, DateTime? toDateTime)
        {
            int count = 0;

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("TopicID", topicID);
            string where = null;

            string fromWhere = null;
            string toWhere = null;
            if (fromDateTime != null)
            {
                fromWhere = " AND Timestamp > @FromDateTime";
                param.Add("FromDateTime", fromDateTime.Value);
            }
            if (toDateTime != null)
            {
                toWhere = " AND Timestamp <= @ToDateTime";
                param.Add("ToDateTime", toDateTime.Value);
            }
            where = string.Format("TopicID = @TopicID{0}{1}", fromWhere, toWhere);

            // Each logged view is one TopicView row, so the row count is the view count for the
            // range.
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(ConnectionString,
                "TopicView",
                "COUNT(1) AS Count",
                where,
                param
            );
            if (rows.Count > 0)
            {
                // The fallback passed here is -1, unlike the 0 used by the feedback counter.
                count = SqlHelpers.GetValueInt(rows[0], "Count", -1);
            }

            return count;
        }

        /// <summary>
        /// Counts the Comment rows for one topic in the range (from, to], using the same clause and
        /// parameter building as the two counters above.
        /// </summary>
        private int GetCommentCount(int topicID, DateTime? fromDateTime, DateTime? toDateTime)
        {
            int count = 0;

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("TopicID", topicID);
            string where = null;

            string fromWhere = null;
            string toWhere = null;
            if (fromDateTime != null)
            {
                fromWhere = " AND Timestamp > @FromDateTime";
                param.Add("FromDateTime", fromDateTime.Value);
            }
            if (toDateTime != null)
            {
                toWhere = " AND Timestamp <= @ToDateTime";
                param.Add("ToDateTime", toDateTime.Value);
            }
            where = string.Format("TopicID = @TopicID{0}{1}", fromWhere, toWhere);

            // Same COUNT(1) query form, run against the Comment table.
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(ConnectionString,
                "Comment",
                "COUNT(1) AS Count",
                where,
                param
            );
            if (rows.Count > 0)
            {
                // -1 is the fallback passed to the getter; when no row comes back the method
                // returns its initial 0.
                count = SqlHelpers.GetValueInt(rows[0], "Count", -1);
            }

            return count;
        }

        #endregion

        #region TopicView logging

        /// <summary>
        /// Logs one topic event: it checks the key, skips excluded IP addresses, resolves the topic
        /// ID, writes one row each to TopicView, BrowserStats and OperatingSystemStats, and then
        /// may send a CSH-call notification.
        /// </summary>
        public void LogTopic(string tid, string ipAddress, string referrer, string cshID, byte eventType, string browserName, string browserVersion, string operatingSystem, string userAgent)
        {
            // The key is derived from the tid, so a caller cannot pass a key that differs from the
            // one encoded for the topic.
            string liveHelpKey = GetLiveHelpKey(tid);

            // Verify the key is correct and activated
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // Ensure the IP address is not excluded
            if (TestExcludeIPAddress(liveHelpKey, ipAddress))
                return;

            // Create a new identifier
            LiveHelpTopicDecryptedId identifier = new LiveHelpTopicDecryptedId(tid);

            // The topic ID comes from the key plus the Topic and Title decoded from the tid, and
            // it is the foreign key for all three inserts below.
            int topicID = AcquireTopicID(liveHelpKey, identifier.Topic, identifier.Title);
            // Taken once, so all three rows and the notification carry the same timestamp, and the
            // view, browser and OS rows for one event can be matched by TopicID and Timestamp.
            DateTime now = DateTime.Now;

            // One connection carries all three inserts. It is disposed when the using block ends,
            // which happens before any email is sent.
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                // The wrapper is opened before any command is created from it.
                db.Connect();

                // Insert into TopicView
                using (DbCommand command = db.CreateCommand())
                {
                    // cshID and referrer are bound as passed, so a null cshID is stored as given.
                    // ResetCshCallCounts later matches on this CSHID column.
                    command.CommandText = @"
INSERT INTO TopicView
                      (TopicID, Timestamp, IPAddress, Referrer, CSHID, EventType)
VALUES     (@TopicID, @Timestamp, @IPAddress, @Referrer, @CSHID, @EventType)
";
                    db.AddWithValue(command, "@TopicID", topicID);
                    db.AddWithValue(command, "@Timestamp", now);
                    db.AddWithValue(command, "@IPAddress", ipAddress);
                    db.AddWithValue(command, "@Referrer", referrer);
                    db.AddWithValue(command, "@CSHID", cshID);
                    // The raw byte is cast to TopicEventType before binding, so the value stored
                    // is the enum's number for that byte.
                    db.AddWithValue(command, "@EventType", (TopicEventType)eventType);

                    command.ExecuteNonQuery();
                }
                
                // Insert into BrowserStats
                using (DbCommand command = db.CreateCommand())
                {
                    // The browser row uses the same TopicID and timestamp as the TopicView row, so
                    // browser statistics can be filtered by topic and time in the same way.
                    command.CommandText = @"
INSERT INTO BrowserStats
                      (TopicID, Timestamp, BrowserName, BrowserVersion)
VALUES     (@TopicID, @Timestamp, @BrowserName, @BrowserVersion)
";
                    db.AddWithValue(command, "@TopicID", topicID);
                    db.AddWithValue(command, "@Timestamp", now);
                    db.AddWithValue(command, "@BrowserName", browserName);
                    db.AddWithValue(command, "@BrowserVersion", browserVersion);

                    command.ExecuteNonQuery();
                }
                
                // Insert into OperatingSystemStats
                using (DbCommand command = db.CreateCommand())
                {
                    // The OS row follows the same pattern, keeping the three statistics tables
                    // lined up per event.
                    command.CommandText = @"
INSERT INTO OperatingSystemStats
                      (TopicID, Timestamp, OperatingSystem)
VALUES     (@TopicID, @Timestamp, @OperatingSystem)
";
                    db.AddWithValue(command, "@TopicID", topicID);
                    db.AddWithValue(command, "@Timestamp", now);
                    db.AddWithValue(command, "@OperatingSystem", operatingSystem);

                    command.ExecuteNonQuery();
                }
            }


            // Send e-mail
            if (cshID != null)
            {
                // Runs only when a CSH ID was passed; the check is for null only, so an empty
                // string still leads here. The recipients are the project users who chose CshCall
                // notifications.
                StringList users = GetProjectUsersForNotification(liveHelpKey, NotificationType.CshCall);
                if (users != null && users.Count > 0)
                {
                    // Sent after the database work has finished, with the same time as the logged
                    // rows.
                    SendCshCallNotification(liveHelpKey, users.ToArray(), identifier.Topic, identifier.Title, cshID, now);
                }
            }
        }

        #endregion

        #region Topic Reset Methods

        /// <summary>
        /// Deletes every TopicView row for the listed topic paths, limited through the ProjectSetup
        /// join to topics owned by the key, so paths under another key are not touched.
        /// </summary>
        public void ResetTopicViews(string liveHelpKey, List<string> topicPaths)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // The early return is needed. With an empty list the loop never appends " AND (" but
            // the closing ")" below is still appended, which would leave the SQL malformed.
            if (topicPaths.Count == 0)
                return;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    // SQL Server's DELETE ... FROM join form, which lets the key filter on
                    // ProjectSetup limit which TopicView rows are removed.
                    string sql = @"
DELETE FROM TopicView
FROM         ProjectSetup INNER JOIN
                      Topic ON ProjectSetup.ID = Topic.ProjectSetupID INNER JOIN
                      TopicView ON Topic.ID = TopicView.TopicID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";
                    db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(sql);
                    // The loop builds one OR group, with one numbered parameter for each path. For
                    // ["a", "b"] it appends " AND (Topic.TopicPath = @TopicPath0 OR
                    // Topic.TopicPath = @TopicPath1)" after the key condition.
                    for (int i = 0; i < topicPaths.Count; i++)
                    {
                        string topicPath = topicPaths[i];

                        if (i == 0) sb.Append(" AND (");
                        else if (i != 0) sb.Append(" OR ");
                        sb.AppendFormat("Topic.TopicPath = @TopicPath{0}", i);
                        // Each parameter's name matches the placeholder appended just before it,
                        // and paths are bound as values, never written into the SQL text.
                        db.AddWithValue(command, "@TopicPath" + i, topicPath);
                    }
                    // Closes the group opened on the first pass. This is correct only because the
                    // empty case returned earlier.
                    sb.Append(")");
                    command.CommandText = sb.ToString();
                    
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes all Rating rows for the listed topic paths under the key. The clause building,
        /// empty-list rule and parameter naming are the same as in ResetTopicViews.
        /// </summary>
        public void ResetTopicRatings(string liveHelpKey, List<string> topicPaths)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // Same reason as in ResetTopicViews: with no paths, the stray ")" would break the SQL.
            if (topicPaths.Count == 0)
                return;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    // Joins Rating to Topic and ProjectSetup, so only ratings on topics under this
                    // key can match.
                    string sql = @"
DELETE FROM Rating
FROM         Rating INNER JOIN
                      Topic ON Rating.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";
                    db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(sql);
                    // For ["x"] the result ends "... (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND
                    // (Topic.TopicPath = @TopicPath0)".
                    for (int i = 0; i < topicPaths.Count; i++)
                    {
                        string topicPath = topicPaths[i];

                        if (i == 0) sb.Append(" AND (");
                        else if (i != 0) sb.Append(" OR ");
                        sb.AppendFormat("Topic.TopicPath = @TopicPath{0}", i);
                        db.AddWithValue(command, "@TopicPath" + i, topicPath);
                    }
                    sb.Append(")");
                    command.CommandText = sb.ToString();
                    
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes single ratings by ID, but only those whose topic belongs to the key; an ID that
        /// belongs to another key matches nothing and is left alone.
        /// </summary>
        public void DeleteTopicRatings(string liveHelpKey, List<int> ratingIDs)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // Returns early with no IDs, for the same balanced-parenthesis reason as the
            // path-based resets.
            if (ratingIDs.Count == 0)
                return;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    // The key join stays in place so the ID list alone cannot reach ratings
                    // outside this key.
                    string sql = @"
DELETE FROM Rating
FROM         Rating INNER JOIN
                      Topic ON Rating.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";
                    db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(sql);
                    // For IDs [7, 9] this appends " AND (Rating.ID = @ID0 OR Rating.ID = @ID1)".
                    for (int i = 0; i < ratingIDs.Count; i++)
                    {
                        int ratingID = ratingIDs[i];

                        if (i == 0) sb.Append(" AND (");
                        else if (i != 0) sb.Append(" OR ");
                        sb.AppendFormat("Rating.ID = @ID{0}", i);
                        db.AddWithValue(command, "@ID" + i, ratingID);
                    }
                    sb.Append(")");
                    command.CommandText = sb.ToString();
                    
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clears the CSH ID on matching TopicView rows instead of deleting them, so views stay
        /// counted while the CSH calls no longer show up under those IDs.
        /// </summary>
        public void ResetCshCallCounts(string liveHelpKey, List<string> cshIDs)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // Returns early with an empty list, for the same balanced-parenthesis reason as the
            // delete methods.
            if (cshIDs.Count == 0)
                return;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    // SQL Server's UPDATE ... FROM join form, limited to views on topics under the
                    // key.
                    string sql = @"
UPDATE    TopicView
SET              CSHID = NULL
FROM         TopicView INNER JOIN
                      Topic ON TopicView.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";
                    db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(sql);
                    // For ["h1", "h2"] this appends " AND (TopicView.CSHID = @CSHID0 OR
                    // TopicView.CSHID = @CSHID1)".
                    for (int i = 0; i < cshIDs.Count; i++)
                    {
                        string cshID = cshIDs[i];

                        if (i == 0) sb.Append(" AND (");
                        else if (i != 0) sb.Append(" OR ");
                        sb.AppendFormat("TopicView.CSHID = @CSHID{0}", i);
                        db.AddWithValue(command, "@CSHID" + i, cshID);
                    }
                    sb.Append(")");
                    command.CommandText = sb.ToString();
                    
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Search Reset Methods

        /// <summary>
        /// Deletes Search rows under the key that match any of the (query, result count) pairs
        /// formed from the two lists at the same index.
        /// </summary>
        public void ResetSearchCounts(string liveHelpKey, List<string> searchQueries, List<int> searchResults)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // The empty check comes before the length check, so an empty searchQueries returns
            // quietly even if searchResults holds items.
            if (searchQueries.Count == 0)
                return;

            // The two lists are read together by index, so their lengths must match; otherwise the
            // loop would run past the end of the shorter results list.
            if (searchQueries.Count != searchResults.Count)
                throw new ArgumentException(S.Get(92, "The lengths of searchQueries and searchResults must match"));

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    // Joins SearchQuery to match on the query text and ProjectSetup to limit the
                    // delete to this key.
                    string sql = @"
DELETE FROM Search
FROM         Search INNER JOIN
                      ProjectSetup ON Search.ProjectSetupID = ProjectSetup.ID INNER JOIN
                      SearchQuery ON Search.SearchQueryID = SearchQuery.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";
                    db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    StringBuilder sb = new StringBuilder();
                    sb.Append(sql);
                    // The group is opened before the loop here, which is safe because
                    // searchQueries is known to be non-empty at this point.
                    sb.Append(" AND (");
                    // Each pair becomes its own bracketed AND. For queries ["a", "b"] with results
                    // [0, 3] it appends "(SearchQuery.Query = @Query0 AND Search.ResultCount =
                    // @ResultCount0) OR (SearchQuery.Query = @Query1 AND Search.ResultCount =
                    // @ResultCount1)".
                    for (int i = 0; i < searchQueries.Count; i++)
                    {
                        string searchQuery = searchQueries[i];
                        int searchResult = searchResults[i];

                        if (i > 0) sb.Append(" OR ");
                        sb.Append("(");
                        sb.AppendFormat("SearchQuery.Query = @Query{0}", i);
                        db.AddWithValue(command, "@Query" + i, searchQuery);
                        sb.AppendFormat(" AND Search.ResultCount = @ResultCount{0}", i);
                        db.AddWithValue(command, "@ResultCount" + i, searchResult);
                        sb.Append(")");
                    }
                    sb.Append(")");
                    command.CommandText = sb.ToString();
                    
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Search logging

        /// <summary>
        /// Logs one search under the key derived from pid: it skips excluded IP addresses, inserts
        /// a Search row, and notifies subscribed users when the search found nothing.
        /// </summary>
        public void LogSearch(string pid, string userGuid, string ipAddress, byte searchType, int resultCount, string language, string query)
        {
            string liveHelpKey = GetLiveHelpKey(pid);

            // Verify the key is correct and activated
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            // Ensure the IP address is not excluded
            if (TestExcludeIPAddress(liveHelpKey, ipAddress))
                return;

            // Stays empty when no user GUID is passed. In that case UserGuid is left out of the
            // insert data entirely rather than being stored as an empty GUID.
            Guid guid = Guid.Empty;
            Dictionary<string, object> data = new Dictionary<string, object>();
            if (userGuid != null)
            {
                // The Guid constructor throws FormatException for a string that is not a valid
                // GUID, and that happens before anything is written.
                guid = new Guid(userGuid);
                data.Add("UserGuid", guid);
            }

            // The project and query IDs are resolved first because the Search row stores foreign
            // keys, not the key or the query text.
            int projectID = AcquireProjectSetupID(liveHelpKey);
            // The query ID depends on both the query text and the language.
            int queryID = AcquireQueryID(query, language);
            DateTime now = DateTime.Now;

            data.Add("SearchQueryID", queryID);
            data.Add("ProjectSetupID", projectID);
            data.Add("IPAddress", ipAddress);
            data.Add("Timestamp", now);
            // The raw byte is cast to SearchType before it is stored.
            data.Add("EventType", (SearchType)searchType);
            data.Add("ResultCount", resultCount);
            // The column names come from the dictionary keys, so UserGuid is present only when a
            // GUID was supplied.
            SqlHelpers.SqlInsert(ConnectionString, "Search", data);

            // Send e-mail
            if (resultCount == 0)
            {
                // Only a search with zero results triggers the SearchNoResults notification, and
                // only when at least one user is subscribed to it.
                StringList users = GetProjectUsersForNotification(liveHelpKey, NotificationType.SearchNoResults);
                if (users != null && users.Count > 0)
                {
                    SendSearchNoResultsNotification(liveHelpKey, users.ToArray(), query, now);
                }
            }
        }

        #endregion

        #endregion

        #region Register users

        /// <summary>
        /// Puts a profile into PendingActivation with a new PendingGuid, inserting it or updating
        /// the matching stored profile, and emails an activation message. Returns the PendingGuid.
        /// </summary>
        public Guid StartActivateUser(UserProfile userProfile)
        {
            // Becomes true only when the email address matches another profile's
            // PendingEmailAddress, that is, a profile that is waiting to confirm a changed
            // address.
            bool userExists = false;

            // Just to make sure, check if this e-mail already exists
            UserProfile existingUserProfile = GetUserProfile(userProfile.Items["EmailAddress"]);

            // If we can't find it, then we can check for emails that are 
            // pending activation
            if (existingUserProfile == null) {
                // The second lookup searches the PendingEmailAddress column for the same address.
                existingUserProfile = GetUserProfile("PendingEmailAddress", userProfile.Items["EmailAddress"]);
                userExists = (existingUserProfile != null);
            }

            // If we do have a discrepancy, use the existing
            if (existingUserProfile != null)
            {
                // When a stored profile is found, it replaces the incoming one, so the incoming
                // profile's values are dropped and the stored record is updated below.
                userProfile = existingUserProfile;
            }

            // Set these fields
            Guid pendingGuid = Guid.NewGuid();
            // A new PendingGuid is issued on every call, so calling again replaces the previous
            // value.
            userProfile.Items["PendingGuid"] = pendingGuid.ToString();
            // Stored in the profile as the enum's number in string form, which is the format the
            // insert below writes out.
            userProfile.Items["Status"] = ((int)UserProfileStatus.PendingActivation).ToString();

            
            // Without a Guid item the profile is treated as new. A stored profile found above
            // takes the update branch only if it carries a Guid item.
            if (!userProfile.Items.ContainsKey("Guid"))
            {
                // Create a brand new user profile
                DateTime now = DateTime.Now;

                // A new profile gets three fresh GUIDs in total: Guid is its identity, SecretGuid
                // is what FinishActivateUser later looks up, and PendingGuid was set above.
                userProfile.Items.Add("Guid", Guid.NewGuid().ToString());
                userProfile.Items.Add("SecretGuid", Guid.NewGuid().ToString());
                // The timestamp is stored as the string form of local time. GetRegisteredUsers
                // later filters on this column.
                userProfile.Items.Add("Timestamp", now.ToString());

                // Add them to the database
                string[] fields = new string[] { "Guid", "PendingGuid", "SecretGuid", "Timestamp",
                    "Username", "Status", "EmailAddress", "UILanguageOrder", "CommentReplyNotification",
                    "CommentSameTopicNotification", "CommentSameHelpSystemNotification", "Fields" };
                DataTable table = userProfile.GetDataTable();
                // Only the listed columns are taken from the profile's table, and
                // PendingEmailAddress is not among them.
                SqlHelpers.SqlInsert(ConnectionString, table, "UserProfile", fields);
            }
            else
            {
                // Update existing user profile
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("PendingGuid", userProfile.Items["PendingGuid"]);
                // Here the enum value itself is passed, not the string form used for the insert
                // path.
                data.Add("Status", UserProfileStatus.PendingActivation);
                // When the match came from the main EmailAddress, or the incoming profile already
                // had a Guid, any pending address change is cleared. When the match came from
                // PendingEmailAddress, it is kept so activation can promote it.
                if (!userExists)
                    data.Add("PendingEmailAddress", DBNull.Value);

                // Where guid is the old guid
                Dictionary<string, object> param = new Dictionary<string, object>();
                // The update is keyed on the profile's Guid, so only one profile is changed.
                param.Add("Guid", userProfile.Items["Guid"]);

                SqlHelpers.SqlUpdate(
                    ConnectionString,
                    "UserProfile",
                    data,
                    null, // predicate
                    "Guid = @Guid",
                    param
                );
            }
            
            // Go ahead and send their activation email
            string emailAddress = userExists ? userProfile.GetItem("PendingEmailAddress") : userProfile.GetItem("EmailAddress");
            // A matched pending profile gets the mail at its pending address, which is the address
            // waiting for confirmation. Every other case uses EmailAddress.
            SendActivationEmail(emailAddress, userProfile, userProfile.Items["UILanguageOrder"]);
            
            return pendingGuid;
        }

        /// <summary>
        /// Approves the profile whose SecretGuid matches, and promotes any PendingEmailAddress to
        /// EmailAddress. Returns true only if the update changed at least one row.
        /// </summary>
        public bool FinishActivateUser(string secretGuid)
        {
            bool complete = false;
            bool userExists = false;

            string pendingEmailAddress = null;

            // Find the guid
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("SecretGuid", secretGuid);

            // Only the Guid and the pending address are needed: the Guid to confirm that the row
            // exists, and the address to decide whether to promote it.
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(
                ConnectionString,
                "UserProfile",
                "Guid, PendingEmailAddress",
                "SecretGuid = @SecretGuid",
                param
            );
            if (rows.Count > 0)
            {
                // A missing row, or a Guid that comes back empty, leaves userExists false, and the
                // method returns false without writing anything.
                userExists = (SqlHelpers.GetValueGuid(rows[0], "Guid") != Guid.Empty);
                pendingEmailAddress = SqlHelpers.GetValueString(rows[0], "PendingEmailAddress");
            }

            // Update their status
            if (userExists)
            {
                // Update the status 
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("Status", UserProfileStatus.Approved);
                // The pending address becomes the main address only when one is waiting; otherwise
                // only Status changes.
                if (pendingEmailAddress != null)
                {
                    data.Add("EmailAddress", pendingEmailAddress);
                    // The pending column is cleared in the same update, so the address cannot be
                    // promoted a second time.
                    data.Add("PendingEmailAddress", DBNull.Value);
                }

                Dictionary<string, object> param2 = new Dictionary<string, object>();
                param2.Add("SecretGuid", secretGuid);

                // The same SecretGuid filter is used as in the lookup; this call does not change
                // SecretGuid.
                int rowsAffected = SqlHelpers.SqlUpdate(
                    ConnectionString,
                    "UserProfile",
                    data,
                    null, // predicate
                    "SecretGuid = @SecretGuid",
                    param2
                );
                complete = (rowsAffected != 0);
            }

            return complete;
        }

        /// <summary>
        /// Saves profile changes for the profile with the given Guid. If the email address changed,
        /// the profile returns to PendingActivation and the method returns a new PendingGuid;
        /// otherwise it returns Guid.Empty.
        /// </summary>
        public Guid UpdateUserProfile(string guid, UserProfile userProfile)
        {
            // new Guid throws FormatException for a malformed string before any lookup is done.
            UserProfile existing = GetUserProfile(new Guid(guid));

            // A changed address is not written straight to EmailAddress. It is held in
            // PendingEmailAddress until FinishActivateUser promotes it.
            if (existing.Items["EmailAddress"] != userProfile.Items["EmailAddress"])
            {
                // Perform security measures for the e-mail
                userProfile.Items.Add("PendingEmailAddress", userProfile.Items["EmailAddress"]);

                Guid pendingGuid = Guid.NewGuid();
                // The stored Guid is copied onto the incoming profile, so the updated row keeps
                // its identity.
                userProfile.Items.Add("Guid", existing.Items["Guid"]);
                userProfile.Items.Add("PendingGuid", pendingGuid.ToString());
                // A new SecretGuid is issued, which makes any earlier activation secret for this
                // profile stop matching.
                userProfile.Items.Add("SecretGuid", Guid.NewGuid().ToString());
                userProfile.Items.Add("Status", ((int)UserProfileStatus.PendingActivation).ToString());

                // EmailAddress is left out of this field list, so the stored address stays the old
                // one until activation.
                string[] fields = new string[] { "Guid", "PendingGuid", "SecretGuid", "Status",
                    "PendingEmailAddress", "UILanguageOrder", "CommentReplyNotification",
                    "CommentSameTopicNotification", "CommentSameHelpSystemNotification", "Fields" };
                DataTable table = userProfile.GetDataTable();

                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("OldGuid", existing.Items["Guid"]);
                // The update is keyed on the stored Guid, not on the guid argument.
                SqlHelpers.SqlUpdate(ConnectionString, "UserProfile", table, null, "Guid = @OldGuid", param, fields);

                // If the e-mail address has changed, we need  to send another validation e-mail
                SendActivationEmail(userProfile.GetItem("EmailAddress"), userProfile, userProfile.Items["UILanguageOrder"]);
                // The new PendingGuid tells the caller that activation is pending again.
                return pendingGuid;
            }
            else
            {
                // Otherwise, we can just convert the profile into a data table
                DataTable table = userProfile.GetDataTable();

                // Only the preference and Fields columns are updated, so identity, status and
                // email are left as they are.
                string[] fields = new string[] { "UILanguageOrder", "CommentReplyNotification",
                    "CommentSameTopicNotification", "CommentSameHelpSystemNotification", "Fields" };

                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("Guid", guid);
                SqlHelpers.SqlUpdate(ConnectionString, "UserProfile", table, null, "Guid = @Guid", param, fields);
                // Guid.Empty means no new activation was started.
                return Guid.Empty;
            }
        }

        #endregion

        #region Non-Profile Ops

        /// <summary>
        /// Returns true only for a profile with this Guid whose Status is Approved. A null or empty
        /// GUID returns false without a query.
        /// </summary>
        public bool CheckValidUser(string pid, string userGuid)
        {
            if (String.IsNullOrEmpty(userGuid))
                return false;

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("Guid", userGuid);
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Status", "Guid = @Guid", param);
            // Starts as PendingActivation, so a GUID with no matching row gives false.
            UserProfileStatus status = UserProfileStatus.PendingActivation;
            if (rows.Count > 0)
            {
                // A missing Status value falls back to -1, which is cast to the enum and does not
                // equal Approved, so the result is false.
                status = (UserProfileStatus)SqlHelpers.GetValueInt(rows[0], "Status", -1);
            }
            return (status == UserProfileStatus.Approved);
        }

        /// <summary>
        /// Builds a LiveHelpRegisteredUsers document with one User element per registered user who
        /// has commented on a topic under the key, optionally limited by registration time.
        /// </summary>
        public XmlDocument GetRegisteredUsers(string liveHelpKey, DateTime? fromDateTime, DateTime? toDateTime)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));

            XmlDocument document = new XmlDocument();
            document.InnerXml = "<LiveHelpRegisteredUsers />";
            XmlNode root = document.DocumentElement;
            
            // Get a list of users
            string where = "LiveHelpKey = @LiveHelpKey";
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("LiveHelpKey", liveHelpKey);
            // Unlike the usage counters, both bounds here are inclusive: a profile stamped exactly
            // at fromDateTime is included.
            if (fromDateTime != null)
            {
                where += " AND UserProfile.Timestamp >= @FromDateTime";
                param.Add("FromDateTime", fromDateTime);
            }
            if (toDateTime != null)
            {
                where += " AND UserProfile.Timestamp <= @ToDateTime";
                param.Add("ToDateTime", toDateTime);
            }
            List<Dictionary<string, object>> rows = null;
            // The inner join through Comment means users who never commented on this key's topics
            // are never listed. DISTINCT makes a user with several comments produce one row.
            rows = SqlHelpers.SqlSelect(
                ConnectionString,
                "((Comment INNER JOIN Topic ON Comment.TopicID = Topic.ID) INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID) INNER JOIN UserProfile ON Comment.UserGuid = UserProfile.Guid",
                "DISTINCT UserProfile.Timestamp, UserProfile.Status, UserProfile.Username, UserProfile.EmailAddress, UserProfile.Fields",
                where,
                param
            );

            // For each users, create an XML representation
            foreach (Dictionary<string, object> row in rows)
            {
                // Added under the root element in query order.
                XmlNode node = root.AddChild("User");

                DateTime timestamp = SqlHelpers.GetValueDateTime(row, "Timestamp");
                UserProfileStatus status = (UserProfileStatus)SqlHelpers.GetValueInt(row, "Status", -1);
                string username = SqlHelpers.GetValueString(row, "Username");
                string emailAddress = SqlHelpers.GetValueString(row, "EmailAddress");
                string fields = SqlHelpers.GetValueString(row, "Fields");

                // The scalar attributes are set before InnerXml is assigned below. Assigning
                // InnerXml replaces only child nodes, so these attributes stay.
                node.SetAttribute("Timestamp", timestamp);
                node.SetAttributeString("Status", status.ToString());
                node.SetAttributeString("Username", username);
                node.SetAttributeString("EmailAddress", emailAddress);

                // Convert the fields to XML representation
                XmlDocument xmlFields = new XmlDocument();
                // The Fields column is parsed as XML. LoadXml throws XmlException if the text is
                // not well-formed, and that stops the whole listing.
                xmlFields.LoadXml(fields);

                // The profile is rebuilt from its stored fields so its items can be read by name.
                UserProfile profile = new UserProfile(null);
                profile.Load(xmlFields);

                // The profile's own XML form becomes the User element's content.
                node.InnerXml = profile.ToXml().OuterXml;

                node.SetAttributeString("FirstName", profile.GetItem("FirstName"));
                node.SetAttributeString("LastName", profile.GetItem("LastName"));
                node.SetAttributeString("Country", profile.GetItem("Country"));
                // PostalCode is published under the attribute name Zip.
                node.SetAttributeString("Zip", profile.GetItem("PostalCode"));
                // A missing or unparsable Gender item falls back to 0 before the cast to the enum.
                int genderID = Value.GetIntValue(profile.GetItem("Gender"), 0);
                Gender gender = (Gender)genderID;
                // The Gender attribute is omitted for Gender.Default, so consumers see it only
                // when a specific value is stored.
                if (gender != Gender.Default)
                {
                    node.SetAttributeString("Gender", gender.ToString());
                }
            }

            return document;
        }

        #endregion
    }
}
