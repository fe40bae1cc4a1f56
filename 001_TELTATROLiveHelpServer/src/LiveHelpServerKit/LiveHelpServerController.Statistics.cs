/*
 * Exposes the server's community-sync and usage-statistics calls for one live-help key. Each
 * public method checks the key first and throws a LiveHelpServerException when that check returns
 * false. It then either builds and returns a new XmlDocument from database reads, or writes topic,
 * pulse-page or rating changes. Reads go one of two ways: through a DatabaseWrapper command, whose
 * optional date clauses are spliced into the SQL text with string.Format while the dates
 * themselves are bound as parameters; or through SqlHelpers.SqlSelect, given a where clause and a
 * parameter dictionary. Topics are resolved to integer IDs through AcquireTopicID or GetTopicID
 * and tied to pulse pages through PulseDatabaseController.Shared. GetAverageRatingValue is shared
 * by GetTopics and SubmitRating and signals "no average" with -1.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Data.Common;

using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using TELTATRO.SqlKit;
using TELTATRO.LicensingKit;

using TELTATRO.LiveHelpKeyKit;
using TELTATRO.LicensingKeyKit;

using System.IO;

namespace TELTATRO.LiveHelpServerKit
{
	public partial class LiveHelpServerController: Controller
	{
        #region Community WebService Calls

        /// <summary>
        /// Lists every topic stored under the project whose LiveHelpKey matches, with no date
        /// filter. Each Topic element carries TopicPath as Link, TopicTitle as Title, and the pulse
        /// page ID when one is recorded. Callers can use a Topic without PulseID to spot topics
        /// that still need a pulse page.
        /// </summary>
        public XmlDocument GetCommunityTopics(string liveHelpKey)
        {
            // ThrowOnKeyNotActivatedOrInvalid reports a failed check by returning false, so the
            // explicit throw here is what stops the call. Every public method in this file repeats
            // this guard before it touches the database.
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            // The document starts as an empty root element, so a key with no topics still yields a
            // valid document, e.g. <LiveHelpTopics />.
            doc.InnerXml = "<LiveHelpTopics />";
            XmlNode rootNode = doc.DocumentElement;

            // The connection and command live only inside these using blocks, so the reader must
            // be fully consumed before the method returns the document.
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    string sql =
                        "SELECT Topic.TopicPath, Topic.TopicTitle, Topic.PulseID FROM Topic \r\n" +
                        "                                              INNER JOIN ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID\r\n" +
                        "                                              WHERE (ProjectSetup.LiveHelpKey = @LiveHelpKey)";

                    // The key is bound as a parameter rather than concatenated into the SQL text,
                    // so the query text stays fixed whatever the key contains.
                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    command.CommandText = sql;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string topicPath = SqlHelpers.GetSafeDBValue<string>(reader["TopicPath"]);
                            string topicTitle = SqlHelpers.GetSafeDBValue<string>(reader["TopicTitle"]);
                            // PulseID is read as a nullable Guid, so topics whose pulse page was
                            // never linked come back as null instead of failing the read.
                            Nullable<Guid> pulseID = SqlHelpers.GetSafeDBValue<Nullable<Guid>>(reader["PulseID"]);

                            XmlNode topicNode = rootNode.AddChild("Topic");
                            topicNode.SetAttributeString("Link", topicPath);
                            topicNode.SetAttributeString("Title", topicTitle);
                            // With no PulseID the attribute is simply left off the element rather
                            // than written as an empty value.
                            if (pulseID.HasValue)
                            {
                                topicNode.SetAttributeString("PulseID", pulseID.Value.ToString());
                            }
                        }
                    }
                }

            }

            return doc;
        }

        /// <summary>
        /// Applies a batch of sync instructions, one per child element of syncDocument's root, in
        /// document order. Each child names an action plus a Title and a Link. Later children can
        /// therefore see topics created or deleted by earlier ones in the same batch.
        /// </summary>
        public void SyncCommunity(string liveHelpKey, XmlDocument syncDocument)
        {
            if (!this.ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            // A null document or a root with no children is treated as nothing to do and returns
            // silently after the key check has already passed.
            if (syncDocument == null || syncDocument.DocumentElement.ChildNodes.Count == 0)
            {
                return;
            }
            foreach (XmlNode syncNode in syncDocument.DocumentElement.ChildNodes)
            {
                string action = syncNode.GetAttributeString("Action");
                // A child with no Action attribute is handled as add-topic. Any value that matches
                // none of the four branches below is skipped without error.
                if (string.IsNullOrEmpty(action))
                {
                    action = "add-topic";
                }
                string title = syncNode.GetAttributeString("Title");

                string link = syncNode.GetAttributeString("Link");

                // add-topic finds or creates the topic row, then creates a pulse page and records
                // its ID on the topic. A Guid.Empty result from CreatePulsePage means no page, so
                // the topic keeps whatever PulseID it had.
                if (action == "add-topic")
                {
                    // already exists... no big deal
                    int topicID = AcquireTopicID(liveHelpKey, link, title);
                    // CreatePulsePage is called on every add-topic, even when AcquireTopicID found
                    // an existing row.
                    Guid guid = CreatePulsePage(liveHelpKey, link, title);
                    if (guid != Guid.Empty)
                    {
                        UpdateTopicPulseID(topicID, guid);
                    }
                }
                else if (action == "delete-topic")
                {
                    DeleteTopic(liveHelpKey, link);
                }
                else if (action == "sync-title")
                {
                    // sync-title may create the topic if the link is new. The rename below only
                    // happens when that topic already has a pulse stream.
                    int topicID = AcquireTopicID(liveHelpKey, link, title);
                    Guid pulseStreamID = GetPulseStreamID(liveHelpKey, topicID);
                    // The same new title is pushed to the feed name, the page name and the
                    // feed-filter name so the three stay consistent for this stream.
                    if (pulseStreamID != Guid.Empty)
                    {
                        PulseDatabaseController.Shared.UpdateFeedName(pulseStreamID, title);
                        PulseDatabaseController.Shared.UpdatePageName(pulseStreamID, title);
                        PulseDatabaseController.Shared.UpdateFeedFilterNameByFeed(pulseStreamID, title);
                    }
                }
                else if (action == "sync-topic")
                {
                    // sync-topic handles a topic whose link changed; it needs the whole node
                    // because it also reads OriginalLink.
                    ProcessSyncTopic(syncNode, liveHelpKey, link, title);
                }
            }
        }

        /// <summary>
        /// Moves a topic from OriginalLink to the new link. First it makes sure the new link has a
        /// topic row and a pulse page. Then it swaps the primary feed filters of the old and new
        /// pulse streams, and finally deletes the topic at OriginalLink. The swap runs before the
        /// delete so the original topic's stream ID can still be looked up.
        /// </summary>
        private void ProcessSyncTopic(XmlNode syncNode, string liveHelpKey, string link, string title)
        {
            string originalLink = syncNode.GetAttributeString("OriginalLink");

            // ensure the current node exists
            string dummyStr = null;
            // GetTopicID returns 0 when the link has no topic row; its out string is not needed
            // here and is discarded.
            int currentTopicID = GetTopicID(liveHelpKey, link, out dummyStr);
            Guid currentActivityStreamID = Guid.Empty;
            if (currentTopicID == 0)
            {
                currentTopicID = AcquireTopicID(liveHelpKey, link, title);

                // add a pulse page, but exit early if pulse page creation fails... can't do anything else
                currentActivityStreamID = CreatePulsePage(liveHelpKey, link, title);
                // For a newly created topic, a failed page creation returns early. No swap or
                // delete follows, so the topic at OriginalLink stays in place for a later sync.
                if (currentActivityStreamID == Guid.Empty)
                {
                    return;
                }

                UpdateTopicPulseID(currentTopicID, currentActivityStreamID);
            }
            else
            {
                // it exists in the db. Make sure the Pulse page was created
                currentActivityStreamID = GetPulseStreamID(liveHelpKey, currentTopicID);
                // For an existing topic, a missing pulse page is created now. If that creation
                // also fails, processing continues with an empty stream ID: the swap below is
                // skipped, but the original topic is still deleted.
                if (currentActivityStreamID == Guid.Empty)
                {
                    currentActivityStreamID = CreatePulsePage(liveHelpKey, link, title);
                    if (currentActivityStreamID != Guid.Empty)
                    {
                        UpdateTopicPulseID(currentTopicID, currentActivityStreamID);
                    }
                }
            }

            // When OriginalLink resolves to no topic (ID 0), both old IDs stay Guid.Empty. Then no
            // swap happens, and DeleteTopic is still called for OriginalLink afterwards.
            int originalTopicID = GetTopicID(liveHelpKey, originalLink, out dummyStr);
            Guid oldFeedFilterID = Guid.Empty;
            Guid oldActivityStreamID = Guid.Empty;
            if (originalTopicID != 0)
            {
                oldActivityStreamID = GetPulseStreamID(liveHelpKey, originalTopicID);
                oldFeedFilterID = PulseDatabaseController.Shared.GetPrimaryFeedFilter(oldActivityStreamID);
            }

            // The swap needs both sides: an old primary feed filter and a current stream. The
            // current stream's primary feed filter is fetched only inside this branch.
            if (oldFeedFilterID != Guid.Empty && currentActivityStreamID != Guid.Empty)
            {
                Guid currentFeedFilterID = PulseDatabaseController.Shared.GetPrimaryFeedFilter(currentActivityStreamID);

                // swap the feed filters
                PulseDatabaseController.Shared.SwapActivityFeedFilters(currentFeedFilterID, oldFeedFilterID);
            }

            // then delete the old node... keep sync-ing!
            DeleteTopic(liveHelpKey, originalLink);
        }

        #endregion

        /// <summary>
        /// Returns per-topic usage for the key over an optional date range. Each element carries a
        /// view count, a feedback count and, when available, the average rating. Topics with
        /// neither views nor feedback in the range are left out.
        /// </summary>
        public XmlDocument GetTopics(string liveHelpKey, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpTopics />";
            XmlNode rootNode = doc.DocumentElement;

            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    string sql = @"
SELECT     Topic.ID, Topic.TopicPath, Topic.TopicTitle
FROM         Topic INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";

                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    command.CommandText = sql;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int topicID = SqlHelpers.GetSafeDBValue<int>(reader["ID"]);
                            string topicPath = SqlHelpers.GetSafeDBValue<string>(reader["TopicPath"]);
                            string topicTitle = SqlHelpers.GetSafeDBValue<string>(reader["TopicTitle"]);

                            // Three further lookups run for every topic row while this reader is
                            // still open. GetAverageRatingValue goes through SqlHelpers with its
                            // own connection string rather than through this wrapper.
                            int viewCount = GetTopicViewCount(topicID, fromDateTime, toDateTime);
                            double averageRating = GetAverageRatingValue(topicID, fromDateTime, toDateTime);
                            int feedbackCount = GetFeedbackCount(topicID, fromDateTime, toDateTime);

                            // Filtering happens here in code, not in SQL. A topic with zero views
                            // and zero feedback is omitted even if it has ratings in the range.
                            if (viewCount != 0 || feedbackCount != 0)
                            {
                                XmlNode topicNode = rootNode.AddChild("Topic");
                                topicNode.SetAttributeString("Path", topicPath);
                                topicNode.SetAttributeString("Title", topicTitle);
                                topicNode.SetAttribute("ViewCount", viewCount);
                                // -1 is GetAverageRatingValue's "no average" value, so the Rating
                                // attribute is written only when a real average came back.
                                if (averageRating != -1)
                                {
                                    topicNode.SetAttribute("Rating", averageRating);
                                }
                                topicNode.SetAttribute("FeedbackCount", feedbackCount);
                            }
                        }
                    }
                }

            }

            return doc;
        }

        /// <summary>
        /// Counts context-sensitive-help calls per topic and CSHID over an optional date range.
        /// Rows are read from TopicView joined to the key's topics, and views without a CSHID are
        /// ignored.
        /// </summary>
        public XmlDocument GetCshCalls(string liveHelpKey, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpCshCalls />";
            XmlNode rootNode = doc.DocumentElement;

            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    // Grouping by path, CSHID and title yields one row per topic/CSHID pair. For
                    // example, three views of one topic through CSHID "A" and one through "B" give
                    // two rows, with counts 3 and 1.
                    string sql = @"
SELECT     Topic.TopicPath, Topic.TopicTitle, TopicView.CSHID, COUNT(TopicView.CSHID) AS CSHCallCount
FROM         Topic INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID INNER JOIN
                      TopicView ON Topic.ID = TopicView.TopicID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND (TopicView.CSHID IS NOT NULL)
{0}{1}
GROUP BY Topic.TopicPath, TopicView.CSHID, Topic.TopicTitle
";
                    string fromDateClause = null;
                    string toDateClause = null;

                    // The range is exclusive at the start and inclusive at the end. For a range
                    // from 10:00 to 11:00, a view stamped exactly 10:00 is excluded and one at
                    // 11:00 is included.
                    if (fromDateTime.HasValue)
                    {
                        fromDateClause = " AND (TopicView.Timestamp > @FromDateTime)";
                        wrapper.AddWithValue(command, "@FromDateTime", fromDateTime.Value);
                    }

                    if (toDateTime.HasValue)
                    {
                        toDateClause = " AND (TopicView.Timestamp <= @ToDateTime)";
                        wrapper.AddWithValue(command, "@ToDateTime", toDateTime.Value);
                    }

                    // A null clause formats as an empty string, so with no dates the placeholders
                    // vanish. Parameters are added only for clauses actually present, so every
                    // bound date matches a placeholder in the text.
                    string finalSQL = string.Format(sql, fromDateClause, toDateClause);

                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    command.CommandText = finalSQL;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            XmlNode cshNode = rootNode.AddChild("CSHID");

                            string topicPath = SqlHelpers.GetValueString(reader["TopicPath"]);
                            string topicTitle = SqlHelpers.GetSafeDBValue<string>(reader["TopicTitle"]);
                            string cshID = SqlHelpers.GetValueString(reader["CSHID"]);
                            int count = SqlHelpers.GetValueInt(reader["CSHCallCount"]);

                            cshNode.SetAttributeString("Path", topicPath);
                            cshNode.SetAttributeString("Title", topicTitle);
                            cshNode.SetAttributeString("CSHID", cshID);
                            cshNode.SetAttribute("CshCallCount", count);
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Reports views per browser for the key over an optional date range. SQL groups views by
        /// full browser name and version. Code then folds versions down to major.minor and
        /// recomputes each share of the total.
        /// </summary>
        public XmlDocument GetBrowserStatistics(string liveHelpKey, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpBrowserStatistics />";
            XmlNode rootNode = doc.DocumentElement;
            // FilteredData is set to true unconditionally, whether or not any dates were supplied.
            rootNode.SetAttribute("FilteredData", true);

            using (DatabaseWrapper wrapper = new DatabaseWrapper(this.ExecContext, mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    // {0}{1} appear twice, in the cross-joined total subquery and in the outer
                    // WHERE, so the SQL total counts exactly the same filtered rows as the
                    // per-browser groups.
                    string sql = @"
SELECT     BrowserStats.BrowserName + ' ' + BrowserStats.BrowserVersion AS BrowserID, COUNT(1) AS ViewCount, TotalViewCountTable.TotalViewCount, ROUND(CAST(COUNT(1) 
                      AS float) / TotalViewCountTable.TotalViewCount * 100, 2) AS ViewPercentage
FROM         BrowserStats INNER JOIN
                      Topic ON BrowserStats.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID CROSS JOIN
                          (SELECT     SUM(1) AS TotalViewCount
                            FROM          BrowserStats INNER JOIN
                                                   Topic ON BrowserStats.TopicID = Topic.ID INNER JOIN
                                                   ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
                            WHERE      (BrowserStats.BrowserName IS NOT NULL) AND (BrowserStats.BrowserVersion IS NOT NULL) AND 
                                                   (ProjectSetup.LiveHelpKey = @LiveHelpKey){0}{1}) 
                      AS TotalViewCountTable
WHERE     (BrowserStats.BrowserName IS NOT NULL) AND (BrowserStats.BrowserVersion IS NOT NULL) AND 
                      (ProjectSetup.LiveHelpKey = @LiveHelpKey){0}{1}
GROUP BY BrowserStats.BrowserName, BrowserStats.BrowserVersion, TotalViewCountTable.TotalViewCount
";
                    string fromDateClause = null;
                    string toDateClause = null;

                    if (fromDateTime.HasValue)
                    {
                        fromDateClause = " AND (BrowserStats.Timestamp > @FromDateTime)";
                        wrapper.AddWithValue(command, "FromDateTime", fromDateTime);
                    }

                    if (toDateTime.HasValue)
                    {
                        toDateClause = " AND (BrowserStats.Timestamp <= @ToDateTime)";
                        wrapper.AddWithValue(command, "ToDateTime", toDateTime);
                    }

                    string finalSQL = string.Format(sql, fromDateClause, toDateClause);

                    command.CommandText = finalSQL;

                    wrapper.AddWithValue(command, "LiveHelpKey", liveHelpKey);

                    int totalViewCount = 0;
                    Dictionary<string, int> browserStats = new Dictionary<string, int>();

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string browserID = reader.GetString(reader.GetOrdinal("BrowserID"));
                            int viewCount = reader.GetInt32(reader.GetOrdinal("ViewCount"));
                            double viewPercentage = reader.GetDouble(reader.GetOrdinal("ViewPercentage"));

                            // Rows whose BrowserID is empty or only whitespace add nothing to the
                            // code-side total or to the dictionary.
                            if (browserID != null && browserID.Trim().Length > 0)
                            {
                                totalViewCount += viewCount;

                                string browserStat = string.Empty;

                                if (!string.IsNullOrEmpty(browserID))
                                {
                                    // Splitting on '.' keeps the text up to the second dot. For
                                    // example, "Firefox 3.6.13" splits into "Firefox 3", "6" and
                                    // "13", and is stored as "Firefox 3.6". An ID with no dot,
                                    // such as "Opera 9", has one part and is kept whole.
                                    string[] bVer = browserID.Split(new char[] { '.' });

                                    if (bVer.Length >= 2)
                                    {
                                        // store the 2 dot version
                                        browserStat = string.Format("{0}.{1}", bVer[0], bVer[1]);
                                    }
                                    else
                                        browserStat = browserID;

                                    // Different patch versions collapse onto one key and their
                                    // counts are summed. For example, "Firefox 3.6.12" with 4
                                    // views and "Firefox 3.6.13" with 6 views become "Firefox 3.6"
                                    // with 10.
                                    if (!browserStats.ContainsKey(browserStat))
                                    {
                                        browserStats.Add(browserStat, viewCount);
                                    }
                                    else
                                    {
                                        browserStats[browserStat] += viewCount;
                                    }
                                }
                            }
                        }
                    }

                    // then put them in the doc
                    foreach (var stat in browserStats)
                    {
                        XmlNode browserStatNode = rootNode.AddChild("BrowserStat");
                        browserStatNode.SetAttributeString("BrowserID", stat.Key);
                        browserStatNode.SetAttribute("ViewCount", stat.Value);
                        // The share is recomputed from the summed dictionary values rather than
                        // taken from the SQL ViewPercentage. With 30 views of one key and 10 of
                        // another, the total is 40 and the shares are 75 and 25. Every stored
                        // count comes from COUNT(1) of a non-empty group, so this loop only runs
                        // when the total is above zero.
                        browserStatNode.SetAttribute("ViewPercentage", Math.Round(((double)stat.Value / (double)totalViewCount) * 100, 2));
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Reports views per operating system for the key over an optional date range, using the
        /// count and percentage exactly as SQL computes them.
        /// </summary>
        public XmlDocument GetOSStatistics(string liveHelpKey, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpOSStatistics />";
            XmlNode rootNode = doc.DocumentElement;

            using (DatabaseWrapper wrapper = new DatabaseWrapper(this.ExecContext,mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    // ViewPercentage is the group count cast to float, divided by the filtered
                    // total and rounded to two places. For example, 3 views out of 8 gives 37.5.
                    // The cast keeps integer division from truncating it to 0.
                    string sql = @"
SELECT     OperatingSystemStats.OperatingSystem, COUNT(OperatingSystemStats.OperatingSystem) AS ViewCount, TotalViewCountTable.TotalViewCount, ROUND(CAST(COUNT(OperatingSystemStats.OperatingSystem) 
                      AS float) / TotalViewCountTable.TotalViewCount * 100, 2) AS ViewPercentage
FROM         OperatingSystemStats INNER JOIN
                      Topic ON OperatingSystemStats.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID CROSS JOIN
                          (SELECT     SUM(1) AS TotalViewCount
                            FROM          OperatingSystemStats INNER JOIN
                                                   Topic ON OperatingSystemStats.TopicID = Topic.ID INNER JOIN
                                                   ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
                            WHERE      (OperatingSystemStats.OperatingSystem IS NOT NULL) AND 
                                                   (ProjectSetup.LiveHelpKey = @LiveHelpKey){0}{1}) 
                      AS TotalViewCountTable
WHERE     (OperatingSystemStats.OperatingSystem IS NOT NULL) AND 
                      (ProjectSetup.LiveHelpKey = @LiveHelpKey){0}{1}
GROUP BY OperatingSystemStats.OperatingSystem, TotalViewCountTable.TotalViewCount
";
                    string fromDateClause = null;
                    string toDateClause = null;

                    if (fromDateTime.HasValue)
                    {
                        fromDateClause = " AND (OperatingSystemStats.Timestamp > @FromDateTime)";
                        wrapper.AddWithValue(command, "FromDateTime", fromDateTime);
                    }

                    if (toDateTime.HasValue)
                    {
                        toDateClause = " AND (OperatingSystemStats.Timestamp <= @ToDateTime)";
                        wrapper.AddWithValue(command, "ToDateTime", toDateTime);
                    }

                    string finalSQL = string.Format(sql, fromDateClause, toDateClause);

                    wrapper.AddWithValue(command, "LiveHelpKey", liveHelpKey);

                    command.CommandText = finalSQL;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string os = reader.GetString(reader.GetOrdinal("OperatingSystem"));
                            int viewCount = reader.GetInt32(reader.GetOrdinal("ViewCount"));
                            double viewPercentage = reader.GetDouble(reader.GetOrdinal("ViewPercentage"));

                            // Rows with a null or empty operating system name produce no element.
                            if (!string.IsNullOrEmpty(os))
                            {
                                XmlNode osStatNode = rootNode.AddChild("OSStat");
                                osStatNode.SetAttributeString("OperatingSystem", os);
                                osStatNode.SetAttribute("ViewCount", viewCount);
                                osStatNode.SetAttribute("ViewPercentage", viewPercentage);
                            }
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Lists search queries made under the key, each with how often it was searched, within an
        /// optional date range. numResults of -1 means any result count, and each query is then
        /// also broken down by ResultCount. Any other value keeps only searches that returned
        /// exactly that many results; for example, 0 lists the searches that found nothing.
        /// </summary>
        public XmlDocument GetSearchQueries(string liveHelpKey, int numResults, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpSearcheQueries />";
            XmlNode rootNode = doc.DocumentElement;

            string whereClause = "LiveHelpKey = @LiveHelpKey";

            Dictionary<string, object> parastmp = new Dictionary<string, object>();
            parastmp.Add("LiveHelpKey", liveHelpKey);

            if (fromDateTime.HasValue)
            {
                // A start of DateTime.MinValue is treated like no start at all, so no start filter
                // is added for it.
                if (fromDateTime != DateTime.MinValue)
                {
                    // Unlike the other statistics calls, the start bound here is inclusive (>=),
                    // and both bounds are inclusive.
                    whereClause += " AND Timestamp >= @FromDateTime";
                    parastmp.Add("FromDateTime", fromDateTime);
                }
            }

            if (toDateTime.HasValue)
            {
                whereClause += " AND Timestamp <= @ToDateTime";
                parastmp.Add("ToDateTime", toDateTime);
            }

            if (numResults != -1)
            {
                whereClause += " AND Search.ResultCount = @ResultCount";
                parastmp.Add("ResultCount", numResults);
            }

            // The GROUP BY text rides on the end of the where clause handed to SqlSelect. Because
            // of that, it must be appended after every filter condition and before the extra
            // grouping column below.
            whereClause += " GROUP BY SearchQuery.Query";


            string columns = "SearchQuery.Query, COUNT(Search.Timestamp) AS SearchCount";
            // ResultCount is selected only when it is also grouped on. Otherwise the aggregate
            // query would select a column outside the GROUP BY.
            if (numResults == -1)
            {
                columns += ", Search.ResultCount AS ResultCount";
                whereClause += ", Search.ResultCount";
            }

            // The table argument is a parenthesised join expression, so SqlSelect receives all
            // three tables as a single source.
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(this.ConnectionString,
                "(Search INNER JOIN ProjectSetup ON Search.ProjectSetupID = ProjectSetup.ID) INNER JOIN SearchQuery ON Search.SearchQueryID = SearchQuery.ID",
                    columns,
                    whereClause,
                    parastmp
                    );
            foreach (var row in rows)
            {
                XmlNode queryNode = rootNode.AddChild("Query");
                string query = SqlHelpers.GetValueString(row, "Query");
                int count = SqlHelpers.GetValueInt(row, "SearchCount", 0);

                queryNode.SetAttributeString("Query", query);
                queryNode.SetAttribute("SearchCount", count);

                if (numResults == -1)
                {
                    int resultCount = SqlHelpers.GetValueInt(row, "ResultCount", 0);
                    queryNode.SetAttribute("ResultCount", resultCount);
                }
            }

            return doc;
        }
        /// <summary>
        /// Records one rating for the topic encoded in tid and notifies subscribed project users.
        /// The key comes from decoding tid, not from a separate argument, so the key check covers
        /// whatever key tid carries. The topic row is created if it is missing.
        /// </summary>
        public void SubmitRating(string tid, int rating)
        {
            LiveHelpTopicDecryptedId topicIDObj
                = new LiveHelpTopicDecryptedId(tid);
            string liveHelpKey = topicIDObj.Key;
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            int topicID = AcquireTopicID(liveHelpKey, topicIDObj.Topic, topicIDObj.Title);
            // The timestamp is server local time. The same value is stored on the row and passed
            // to the notification.
            DateTime dt = DateTime.Now;

            Dictionary<string, object> insertPairs
                = new Dictionary<string, object>();
            insertPairs.Add("TopicID", topicID);
            insertPairs.Add("Rating", rating);
            insertPairs.Add("Timestamp", dt);
            SqlHelpers.SqlInsert(this.ConnectionString, "Rating", insertPairs);

            StringList usernames = GetProjectUsersForNotification(liveHelpKey, NotificationType.TopicRated);
            if (usernames != null && usernames.Count > 0)
            {
                // The average is recomputed after the insert and without dates, so it includes
                // this rating. For example, earlier ratings 4 and 5 plus a new 3 give 4.0. The
                // average is only computed when someone is subscribed.
                double newRating = this.GetAverageRatingValue(topicID, null, null);
                SendTopicRatedNotification(liveHelpKey, usernames.ToArray(), topicIDObj.Topic, topicIDObj.Title, rating, newRating, dt);
            }
        }

        /// <summary>
        /// Returns every rating row for the topic in tid, with its ID, value and timestamp, and no
        /// date filtering. The topic row is created if it does not yet exist, so an unknown topic
        /// yields an empty root rather than an error.
        /// </summary>
        public XmlDocument GetTopicRatings(string tid)
        {
            // Here the key comes from GetLiveHelpKey(tid), while the topic and title come from
            // decoding tid again just below.
            string liveHelpKey = this.GetLiveHelpKey(tid);

            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            LiveHelpTopicDecryptedId topicIDObj
                = new LiveHelpTopicDecryptedId(tid);
            int topicID = AcquireTopicID(liveHelpKey, topicIDObj.Topic, topicIDObj.Title);


            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpTopicRatings />";
            XmlNode rootNode = doc.DocumentElement;

            Dictionary<string, object> wherePairs = new Dictionary<string, object>();
            wherePairs.Add("TopicID", topicID);
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(ConnectionString, "Rating", "ID, Rating, Timestamp", "TopicID = @TopicID", wherePairs);
            foreach (Dictionary<string, object> row in rows)
            {
                // Missing values fall back to -1 for ID and 0 for Rating, so a malformed row still
                // produces an element.
                int id = SqlHelpers.GetValueInt(row, "ID", -1);
                int rating = SqlHelpers.GetValueInt(row, "Rating", 0);
                DateTime timestamp = SqlHelpers.GetValueDateTime(row, "Timestamp");

                XmlNode ratingNode = rootNode.AddChild("Rating");

                ratingNode.SetAttribute("ID", id);
                ratingNode.SetAttribute("Rating", rating);
                ratingNode.SetAttribute("Date", timestamp);
            }

            return doc;
        }

        /// <summary>
        /// Returns a histogram of rating values for the topic over an optional date range, with one
        /// Rating element per distinct value and its count. The bounds follow the exclusive-start,
        /// inclusive-end convention. Like the other overload, it creates the topic row if it is
        /// missing.
        /// </summary>
        public XmlDocument GetTopicRatings(string tid, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            string liveHelpKey = this.GetLiveHelpKey(tid);

            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get("Key is invalid or expired."));
            }

            LiveHelpTopicDecryptedId topicIDObj
                = new LiveHelpTopicDecryptedId(tid);
            int topicID = AcquireTopicID(liveHelpKey, topicIDObj.Topic, topicIDObj.Title);

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<LiveHelpTopicRatings />";
            XmlNode rootNode = doc.DocumentElement;

            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    // Grouping on Rating gives counts per value. For example, ratings 5, 5 and 3
                    // give two rows: 5 with count 2, and 3 with count 1.
                    string sql = @"
SELECT     Rating, COUNT(1) AS RatingCount
FROM         Rating
WHERE     (TopicID = @TopicID){0}{1}
GROUP BY Rating
";
                    wrapper.AddWithValue(command, "@TopicID", topicID);

                    string fromDateClause = null;
                    string toDateClause = null;

                    if (fromDateTime.HasValue)
                    {
                        fromDateClause = " AND (Timestamp > @FromDateTime)";
                        wrapper.AddWithValue(command, "@FromDateTime", fromDateTime.Value);
                    }

                    if (toDateTime.HasValue)
                    {
                        toDateClause = " AND (Timestamp <= @ToDateTime)";
                        wrapper.AddWithValue(command, "@ToDateTime", toDateTime.Value);
                    }

                    string finalSQL = string.Format(sql, fromDateClause, toDateClause);

                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);

                    command.CommandText = finalSQL;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rating is read as a byte, so stored values are expected to fit 0 to
                            // 255. RatingCount falls back to -1 if it cannot be read.
                            byte rating = SqlHelpers.GetSafeDBValue<byte>(reader["Rating"]);
                            int ratingCount = SqlHelpers.GetSafeDBValue<int>(reader["RatingCount"], -1);

                            XmlNode ratingNode = rootNode.AddChild("Rating");

                            ratingNode.SetAttribute("Rating", rating);
                            ratingNode.SetAttribute("RatingCount", ratingCount);
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Averages a topic's ratings over an optional date range that excludes the start and
        /// includes the end. Passing null for both dates averages all of the topic's ratings.
        /// </summary>
        double GetAverageRatingValue(int topicID, Nullable<DateTime> fromDateTime, Nullable<DateTime> toDateTime)
        {
            // -1 is the result whenever no row comes back, and it is also the default given to
            // GetValueDouble. Callers treat -1 as "no rating".
            double rating = -1;

            Dictionary<string, object> wherePairs = new Dictionary<string, object>();
            wherePairs.Add("TopicID", topicID);

            string whereClause = null;
            string fromDateClause = null;
            string toDateClause = null;

            if (fromDateTime.HasValue)
            {
                fromDateClause = " AND Timestamp > @FromDateTime";
                wherePairs.Add("FromDateTime", fromDateTime.Value);
            }

            if (toDateTime.HasValue)
            {
                toDateClause = " AND Timestamp <= @ToDateTime";
                wherePairs.Add("ToDateTime", toDateTime.Value);
            }

            // With both dates null the clause is just "TopicID = @TopicID". With both set it
            // becomes "TopicID = @TopicID AND Timestamp > @FromDateTime AND Timestamp <=
            // @ToDateTime".
            whereClause = string.Format("TopicID = @TopicID{0}{1}", fromDateClause, toDateClause);

            // Casting to float before AVG keeps the fraction. Ratings 4 and 5 average to 4.5
            // rather than the integer average 4.
            List<Dictionary<string, object>> rows = SqlHelpers.SqlSelect(this.ConnectionString, "Rating", "AVG(CAST(Rating as float)) AS Average", whereClause, wherePairs);

            if (rows.Count > 0)
            {
                rating = SqlHelpers.GetValueDouble(rows[0], "Average", -1);
            }

            return rating;
        }
    }

}
