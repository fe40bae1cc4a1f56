/*
 * Handles the administrative side of the live-help server: loading license keys into the
 * ProjectSetup table, reporting activated keys, server self-tests, and reading or changing
 * per-project settings, users, statistics and comments. Most operations first check the caller,
 * either against the configured secret key or through ThrowOnKeyNotActivatedOrInvalid, and stop
 * with a LiveHelpServerException when that check fails. Each database call opens its own
 * connection from mServer, mDatabase, mUsername and mPassword and disposes it before returning.
 * Nothing is cached between calls. Projects are usually resolved from a key to a ProjectSetupID
 * first, and that ID then filters the ProjectUsers and ManifestSetup rows.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Net.Mail;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.XmlKit;
using System.Security.Cryptography;

namespace TELTATRO.LiveHelpServerKit
{
    public partial class LiveHelpServerController : Controller
    {
        #region LiveHelp Key operations

        /// <summary>
        /// Merges an XML list of Key elements into ProjectSetup, inserting unknown keys and
        /// extending or resetting known ones. Elements whose TimeUnit is not "months" are skipped,
        /// and so are elements without an OrderNumber; a missing TimeUnit counts as not "months".
        /// Every path that does not throw returns true.
        /// </summary>
        public bool UploadKeys(string keysDocumentString)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // uploaded text.
            doc.XmlResolver = null;
            doc.LoadXml(keysDocumentString);
            XmlNodeList keyNodes = XmlNodeWrapper.LookupChildren(doc.DocumentElement, "Key");
            foreach (XmlNode keyNode in keyNodes)
            {
                string timeUnit = XmlNodeWrapper.GetAttributeString(keyNode, "TimeUnit", null);
                if (string.Equals(timeUnit, "months", StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    continue;
                }
                string keyString = XmlNodeWrapper.GetAttributeString(keyNode, "Key", null);
                // -1 is the sentinel for a missing OrderNumber. Such keys cannot be told apart
                // from a previous upload, so they are ignored.
                int orderNumber = XmlNodeWrapper.GetAttributeInt(keyNode, "OrderNumber", -1);
                if (orderNumber == -1)
                {
                    continue;
                }
                // A missing Time attribute gives 0, which adds no months to an existing key and
                // inserts a new key with 0 months.
                int time = XmlNodeWrapper.GetAttributeInt(keyNode, "Time", 0);

                Dictionary<string, object> keyPars = new Dictionary<string, object>();
                keyPars.Add("LiveHelpKey", keyString);

                // select existing record
                List<Dictionary<string, object>> keyRecords = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "StartTime, EndTime, Months, OrderNumber", "LiveHelpKey = @LiveHelpKey", keyPars);
                // Only the first matching row is read, so the key is expected to be unique in
                // ProjectSetup.
                if (keyRecords.Count > 0)
                {
                    // record found; update OrderNumber and StartTime, EndTime and length
                    int oldOrderNumber = SqlHelpers.GetValueInt(keyRecords[0], "OrderNumber", -1);
                    // An unchanged OrderNumber means this order was already applied, so uploading
                    // the same document again changes nothing. A new order number is what adds
                    // time.
                    if (orderNumber != oldOrderNumber)
                    {
                        Dictionary<string, object> updatePars = new Dictionary<string, object>();
                        updatePars.Add("OrderNumber", orderNumber);

                        int newLength = -1;
                        DateTime oldEndTime = SqlHelpers.GetValueDateTime(keyRecords[0], "EndTime");
                        // EndTime equal to DateTime.MinValue is treated as "not set". Only a set
                        // EndTime earlier than the local current time counts as expired.
                        if (oldEndTime != DateTime.MinValue && oldEndTime < DateTime.Now)
                        {
                            // the key has expired; reinitialize with new value
                            newLength = time;
                            // Clearing both dates returns the key to the not-yet-activated state,
                            // with Months holding only the new order's length.
                            updatePars.Add("StartTime", DBNull.Value);
                            updatePars.Add("EndTime", DBNull.Value);
                        }
                        else
                        {
                            // key still valid; add existing months
                            int oldLength = SqlHelpers.GetValueInt(keyRecords[0], "Months", 0);
                            // Example: a key activated on some StartTime with Months 12 and a new
                            // order of Time 6 gives newLength 18, and EndTime is recalculated from
                            // the original StartTime through GetLicenseEnd.
                            newLength = time + oldLength;
                            DateTime oldStartTime = SqlHelpers.GetValueDateTime(keyRecords[0], "StartTime");
                            // A key that has never been activated has no StartTime, so only Months
                            // grows and EndTime stays unset until activation.
                            if (oldStartTime != DateTime.MinValue)
                            {
                                DateTime newEndTime = GetLicenseEnd(oldStartTime, newLength);
                                updatePars.Add("EndTime", newEndTime);
                            }
                        }

                        updatePars.Add("Months", newLength);
                        // The WHERE clause reuses keyPars, so @LiveHelpKey is bound to the same
                        // key that was selected.
                        SqlHelpers.SqlUpdate(ConnectionString, "ProjectSetup", updatePars, null, "LiveHelpKey = @LiveHelpKey", keyPars);
                    }
                }
                else
                {
                    // no record found; create it
                    Dictionary<string, object> insertPars = new Dictionary<string, object>();
                    // New rows get no StartTime or EndTime, so they start out not activated.
                    insertPars.Add("LiveHelpKey", keyString);
                    insertPars.Add("OrderNumber", orderNumber);
                    insertPars.Add("Months", time);
                    SqlHelpers.SqlInsert(ConnectionString, "ProjectSetup", insertPars);
                }
            }
            return true;
        }

        /// <summary>
        /// Lists keys whose StartTime falls between fromTime and toTime, inclusive at both ends.
        /// The result is a Keys document with one Key element per row. Rows with a NULL StartTime
        /// never match the SQL comparison, so keys that were never activated are left out.
        /// </summary>
        public XmlDocument GetActivatedKeys(DateTime fromTime, DateTime toTime)
        {
            XmlDocument doc = new XmlDocument();
            // The root is created even when no rows match, so callers always get a Keys element,
            // possibly empty.
            doc.InnerXml = "<Keys />";
            XmlNode root = doc.DocumentElement;
            
            Dictionary<string, object> keyPars = new Dictionary<string, object>();
            keyPars.Add("FromTime", fromTime);
            keyPars.Add("ToTime", toTime);
            List<Dictionary<string, object>> records = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "LiveHelpKey, OrderNumber, StartTime", "StartTime >= @FromTime AND StartTime <= @ToTime", keyPars);
            foreach (Dictionary<string, object> record in records)
            {
                XmlNode keyNode = root.AddChild("Key");
                string liveHelpKey = SqlHelpers.GetValueString(record, "LiveHelpKey");
                DateTime time = SqlHelpers.GetValueDateTime(record, "StartTime");
                // -1 is written to the OrderNumber attribute when the column is NULL.
                int orderNumber = SqlHelpers.GetValueInt(record, "OrderNumber", -1);

                keyNode.SetAttributeString("Key", liveHelpKey);
                keyNode.SetAttribute("ActivateTime", time);
                keyNode.SetAttribute("OrderNumber", orderNumber);
            }

            return doc;
        }
        #endregion


        #region Server operations

        /// <summary>
        /// Perform a sql operation to make sure the credentials are correct.
        /// </summary>
        /// <param name="secretKey">secret key for requesting this operation.</param>
        /// <returns>true if successful.</returns>
        public bool PerformTest(string secretKey)
        {
            // The secret key is compared with an exact, case-sensitive string comparison against
            // the configured value.
            if (secretKey != mConfiguration.SecretKey)
            {
                throw new LiveHelpServerException(S.Get(42, "PerformTest failed."));
            }

            // try to select all data from the ProjectSetup table
            SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "*", null, null);
            return true;
        }

        /// <summary>
        /// Send a test email to verify the SMTP settings.
        /// </summary>
        /// <param name="secretKey">secret key for requesting this operation.</param>
        /// <param name="server">SMTP server.</param>
        /// <param name="userName">SMTP username.</param>
        /// <param name="password">SMTP password.</param>
        /// <param name="emailAddress">Send test to this address</param>
        public void SendTestEmail(string secretKey, string server, string userName, string password, string emailAddress)
        {
            // The same secret-key check as PerformTest, with its own message id.
            if (secretKey != mConfiguration.SecretKey)
            {
                throw new LiveHelpServerException(S.Get(43, "SendTestEmail failed."));
            }

            // The SMTP server and credentials come from the arguments rather than configuration,
            // so settings can be tried before they are saved.
            SendEmail(mMailSender, emailAddress, "Pulse SMTP Test", S.Get(44, "SMTP server settings are OK."), server, userName, password);
        }

        /// <summary>
        /// For testing.
        /// </summary>
        public void Ping()
        {
        }

        /// <summary>
        /// Returns the schema version stored in the Admin table. A database that has no Admin table
        /// reports 1, and a missing or NULL Version value falls back to the -1 default.
        /// </summary>
        public int GetVersion()
        {
            int databaseVersion = -1;
            using (ServerRawSqlWrapper server = new ServerRawSqlWrapper(mServer))
            {
                // An empty mUsername keeps integrated security. Otherwise SQL credentials replace
                // it, and they must be set before Connect.
                if (!String.IsNullOrEmpty(mUsername))
                {
                    server.IntegratedSecurity = false;
                    server.Username = mUsername;
                    server.Password = mPassword;
                }
                server.Connect();
                if (!server.CheckTableExists(mDatabase, "Admin"))
                {
                    // Returning inside the using block still disposes the raw server connection
                    // before the method exits.
                    return 1;
                }
            }


            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    dbCommand.CommandText = "SELECT Version FROM Admin";
                    // ExecuteScalar reads the first column of the first row only, so a second
                    // Admin row would be ignored.
                    object versionObj = dbCommand.ExecuteScalar();
                    databaseVersion = SqlHelpers.GetSafeDBValue<int>(versionObj, -1);
                }
            }

            return databaseVersion;
        }

        public string GetPulseServer()
        {
            return mConfiguration.PulseServer;
        }

        #region Project User

        /// <summary>
        /// Appends a ProjectUsers element under root, with one ProjectUser child per row for the
        /// project behind liveHelpKey. The container is appended even when there are no users. root
        /// must belong to a document, because its OwnerDocument creates the new nodes.
        /// </summary>
        public void GetProjectUsers(string liveHelpKey, XmlNode root)
        {
            // The key is resolved to a ProjectSetupID first; the ProjectUsers rows are keyed by
            // that ID, not by the key string.
            int projectSetupId = AcquireProjectSetupID(liveHelpKey);

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    string cmdText = @"SELECT EmailAddress, NotifySearchNoResultsEnabled, NotifyTopicRatedEnabled, NotifyCommentSubmittedEnabled, NotifyCommentStatusChangedEnabled, NotifyCshCallEnabled, NotifyManifest
                               FROM ProjectUsers
                               WHERE ProjectSetupID = @ProjectSetupID";
                    database.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupId);
                    dbCommand.CommandText = cmdText;

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        XmlNode node = XmlDocumentWrapper.CreateElement(root.OwnerDocument, "ProjectUsers");
                        root.AppendChild(node);
                        while (dataReader.Read())
                        {
                            string emailAddress = SqlHelpers.GetSafeDBValue<string>(dataReader["EmailAddress"], String.Empty);
                            bool notifySearchNoResultsEnabled = SqlHelpers.GetSafeDBValue<bool>(dataReader["NotifySearchNoResultsEnabled"], false);
                            bool notifyTopicRatedEnabled = SqlHelpers.GetSafeDBValue<bool>(dataReader["NotifyTopicRatedEnabled"], false);
                            // NULL flags default to false except the two comment notifications,
                            // which default to true here, so a NULL column is reported as enabled.
                            bool notifyCommentSubmittedEnabled = SqlHelpers.GetSafeDBValue<bool>(dataReader["NotifyCommentSubmittedEnabled"], true);
                            bool notifyCommentStatusChangedEnabled = SqlHelpers.GetSafeDBValue<bool>(dataReader["NotifyCommentStatusChangedEnabled"], true);
                            bool notifyCshCallEnabled = SqlHelpers.GetSafeDBValue<bool>(dataReader["NotifyCshCallEnabled"], false);
                            // The column and the attribute are both named NotifyManifest, without
                            // the Enabled suffix the other flags carry.
                            bool notifyManifestCallEnabled = SqlHelpers.GetSafeDBValue<bool>(dataReader["NotifyManifest"], false);
                            
                            
                            XmlNode projectUserNode = XmlDocumentWrapper.CreateElement(root.OwnerDocument, "ProjectUser");
                            projectUserNode.SetAttribute("EmailAddress", emailAddress);
                            projectUserNode.SetAttribute("NotifySearchNoResultsEnabled", notifySearchNoResultsEnabled);
                            projectUserNode.SetAttribute("NotifyTopicRatedEnabled", notifyTopicRatedEnabled);
                            projectUserNode.SetAttribute("NotifyCommentSubmittedEnabled", notifyCommentSubmittedEnabled);
                            projectUserNode.SetAttribute("NotifyCommentStatusChangedEnabled", notifyCommentStatusChangedEnabled);
                            projectUserNode.SetAttribute("NotifyCshCallEnabled", notifyCshCallEnabled);
                            projectUserNode.SetAttribute("NotifyManifest", notifyManifestCallEnabled);
                            node.AppendChild(projectUserNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects the email addresses of all users of the project into a semicolon-separated
        /// StringList. Rows whose address is NULL or empty are skipped, so the list can be empty.
        /// </summary>
        public StringList GetProjectUsersList(string liveHelpKey)
        {
            int projectSetupId = AcquireProjectSetupID(liveHelpKey);

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    string cmdText = @"SELECT EmailAddress FROM ProjectUsers 
                              WHERE ProjectSetupID = @ProjectSetupID";
                    database.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupId);
                    dbCommand.CommandText = cmdText;

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        StringList emailAddresses = new StringList(';');
                        while (dataReader.Read())
                        {
                            string emailAddress = SqlHelpers.GetSafeDBValue<string>(dataReader["EmailAddress"], String.Empty);
                            if (!String.IsNullOrEmpty(emailAddress))
                            {
                                emailAddresses.Add(emailAddress);
                            }
                        }
                        return emailAddresses;
                    }
                }
            }
        }

        /// <summary>
        /// Like GetProjectUsersList, but keeps only users whose flag for the given notification is
        /// set.
        /// </summary>
        private StringList GetProjectUsersForNotification(string liveHelpKey, NotificationType notification)
        {
            int projectSetupId = AcquireProjectSetupID(liveHelpKey);

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    // The enum name is placed into the column name, because a column name cannot
                    // be a SQL parameter. A member named TopicRated would select
                    // NotifyTopicRatedEnabled, so every member needs a matching Notify...Enabled
                    // column.
                    string cmdText = string.Format(@"SELECT EmailAddress FROM ProjectUsers 
                              WHERE ProjectSetupID = @ProjectSetupID AND Notify{0}Enabled = 'True'", notification.ToString());
                    database.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupId);
                    dbCommand.CommandText = cmdText;

                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        StringList emailAddresses = new StringList(';');
                        while (dataReader.Read())
                        {
                            string emailAddress = SqlHelpers.GetSafeDBValue<string>(dataReader["EmailAddress"], String.Empty);
                            if (!String.IsNullOrEmpty(emailAddress))
                            {
                                emailAddresses.Add(emailAddress);
                            }
                        }
                        return emailAddresses;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Deletes all BrowserStats rows belonging to topics of the project with this key. Nothing
        /// runs when the key check returns false; a LiveHelpServerException is thrown instead.
        /// </summary>
        public void ResetBrowserStatistics(string liveHelpKey)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    // The joins limit the delete to statistics whose topic belongs to the matching
                    // ProjectSetup row. The alias a is the BrowserStats table being deleted from.
                    string cmdText = @"
                   DELETE BrowserStats
                   FROM ProjectSetup 
                   INNER JOIN Topic ON ProjectSetup.ID = Topic.ProjectSetupID 
                   INNER JOIN BrowserStats a ON Topic.ID = a.TopicID
                   WHERE (ProjectSetup.LiveHelpKey = @LiveHelpKey) ";

                    database.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    dbCommand.CommandText = cmdText;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes all OperatingSystemStats rows for the project's topics, with the same key check
        /// and join scope as ResetBrowserStatistics.
        /// </summary>
        public void ResetOperatingSystemStatistics(string liveHelpKey)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    string cmdText = @"
                   DELETE OperatingSystemStats
                   FROM ProjectSetup 
                   INNER JOIN Topic ON ProjectSetup.ID = Topic.ProjectSetupID 
                   INNER JOIN OperatingSystemStats a ON Topic.ID = a.TopicID
                   WHERE (ProjectSetup.LiveHelpKey = @LiveHelpKey) ";

                    database.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    dbCommand.CommandText = cmdText;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads the project's ExpireComments flag. A NULL value, or no matching row, gives false.
        /// </summary>
        protected bool GetProjectSetupExpireComments(string liveHelpKey)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    dbCommand.CommandText = "SELECT ExpireComments FROM ProjectSetup WHERE LiveHelpKey = @LiveHelpKey";
                    database.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    object expireCommentsObj = dbCommand.ExecuteScalar();
                    bool expireComments = SqlHelpers.GetSafeDBValue<bool>(expireCommentsObj, false);
                    return expireComments;
                }
            }
        }

        /// <summary>
        /// Reads how many days comments are kept before expiring. A NULL value, or no matching row,
        /// gives 90.
        /// </summary>
        protected int GetProjectSetupExpireCommentsAfterDays(string liveHelpKey)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    dbCommand.CommandText = "SELECT ExpireCommentsAfterDays FROM ProjectSetup WHERE LiveHelpKey = @LiveHelpKey";
                    database.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    object expireCommentsAfterDaysObj = dbCommand.ExecuteScalar();
                    int expireCommentsAfterDays = SqlHelpers.GetSafeDBValue<int>(expireCommentsAfterDaysObj, 90);
                    return expireCommentsAfterDays;
                }
            }
        }
        /// <summary>
        /// Turns off one notification column in the UserProfile row with the given Guid. Guid.Empty
        /// is returned on both paths.
        /// </summary>
        public Guid DisableUserProfileNotification(string guid, string notification)
        {
            // The name is placed into the column name, so only letters, digits and underscores are
            // allowed. Any other text returns before the database is touched. A null name passes
            // this check and formats as empty, giving the column name Notification.
            if (notification != null && !Regex.IsMatch(notification, "^[A-Za-z0-9_]*$"))
            {
                return Guid.Empty;
            }

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    // Example: notification "Comment" produces SET CommentNotification = 0.
                    dbCommand.CommandText = string.Format(@"UPDATE UserProfile SET {0}Notification = 0 WHERE Guid = @Guid", notification);
                    // The guid is passed as text through AddWithValue; a Guid with no matching row
                    // updates nothing.
                    database.AddWithValue(dbCommand, "@Guid", guid);
                    dbCommand.ExecuteNonQuery();
                }
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Overwrites the subject, text and status of the comment with this CommentID. No key check
        /// is made here, and an unknown ID updates zero rows without an error.
        /// </summary>
        public void UpdateComment(string commentID, string subject, string comment, byte status)
        {
            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    dbCommand.CommandText = @"UPDATE Comment SET Subject = @Subject, Comment = @Comment, Status = @Status WHERE CommentID = @CommentID";
                    database.AddWithValue(dbCommand, "@CommentID", commentID);
                    database.AddWithValue(dbCommand, "@Subject", subject);
                    database.AddWithValue(dbCommand, "@Comment", comment);
                    database.AddWithValue(dbCommand, "@Status", status);
                    dbCommand.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Returns a Comments element holding a Comment child for each row with this CommentID,
        /// usually one. The node is filled by FillCommentNode. An unknown ID gives an empty
        /// Comments element.
        /// </summary>
        public XmlNode GetComment(string liveHelpKey, string commentID)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<Comments />";
            XmlNode root = doc.DocumentElement;

            // Read once before the loop, because FillCommentNode needs the project's
            // anonymous-comment setting for every row.
            bool anonymousCommentsEnabled = GetAnonymousCommentsEnabled(liveHelpKey);

            Dictionary<string, object> filterPars = new Dictionary<string, object>();
            filterPars.Add("CommentID", commentID);
            List<Dictionary<string, object>> records = SqlHelpers.SqlSelect(ConnectionString, "Comment", "UserGuid, Username, Status, CommentID, ParentCommentID, Subject, Timestamp, Comment", "CommentID = @CommentID", filterPars, null, "Timestamp");
            foreach (Dictionary<string, object> record in records)
            {
                Guid userGuid = SqlHelpers.GetValueGuid(record, "UserGuid");
                string username = SqlHelpers.GetValueString(record, "Username");
                int status = SqlHelpers.GetValueInt(record, "Status", -1);
                XmlNode commentNode = root.AddChild("Comment");
                FillCommentNode(commentNode, record, anonymousCommentsEnabled);
            }

            // The document element is returned rather than the document; it still belongs to doc
            // through OwnerDocument.
            return root;
        }

        /// <summary>
        /// Returns the project's HelpSystemName, or null when the column is NULL or no row matches.
        /// </summary>
        protected string GetHelpSystemName(string liveHelpKey)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }

            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    dbCommand.CommandText = "SELECT HelpSystemName FROM ProjectSetup WHERE LiveHelpKey = @LiveHelpKey";
                    database.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    object helpSystemNameObj = dbCommand.ExecuteScalar();
                    string helpSystemName = SqlHelpers.GetSafeDBValue<string>(helpSystemNameObj, null);
                    return helpSystemName;
                }
            }
        }

        /// <summary>
        /// Returns the project's ManifestSettings as a detached element with one attribute per
        /// setting. When the project has no ManifestSetup row yet, defaults are inserted and the
        /// method calls itself to read them back.
        /// </summary>
        protected XmlNode GetManifestSetup(string liveHelpKey)
        {
            if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
            {
                throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
            }
            int projectSetupId = AcquireProjectSetupID(liveHelpKey);
            // XmlNodeCreator builds the element; attributes are added to it only when a settings
            // row is found.
            XmlNodeCreator docElement = new XmlNodeCreator("ManifestSettings");

            // The flag is set inside the reader block and acted on after the reader is disposed,
            // so the insert below does not run while the reader is still open on the command.
            bool noSetting = false;
            using (DatabaseWrapper database = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                database.Connect();
                using (DbCommand dbCommand = database.CreateCommand())
                {
                    dbCommand.CommandText = @"SELECT TopicViewShowTotal, TopicViewShowTop, TopicViewShowTopCount, NonResultSearchesShowTotal, NonResultSearchesShowTop, NonResultSearchesTopCount,
                                       SearchResultsShowTop, SearchResultsTopCount, CommentsShowTotal, CommentsShowAccepted, CommentsShowHidden, CommentsShowPending,
                                       CSHCallsShowTop, CSHCallsTopCount, BrowserStatsShowTop, BrowserStatsTopCount, OperatingSystemsStatsShowTop, OperatingSystemsStatsTopCount, ActiveUsersShowTotal
                                       FROM ManifestSetup WHERE ProjectSetupID = @ProjectSetupID";


                    database.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupId);
                    using (DbDataReader dataReader = dbCommand.ExecuteReader())
                    {
                        // Only the first row is read; a project is expected to have at most one
                        // ManifestSetup row.
                        if (dataReader.HasRows)
                        {
                            if (dataReader.Read())
                            {
                                // NULL columns fall back to the defaults used throughout this
                                // block: true for each show flag and 10 for each top count.
                                bool topicViewShowTotal = SqlHelpers.GetSafeDBValue<bool>(dataReader["TopicViewShowTotal"], true);
                                bool topicViewShowTop = SqlHelpers.GetSafeDBValue<bool>(dataReader["TopicViewShowTop"], true);
                                int topicViewShowTopCount = SqlHelpers.GetSafeDBValue<int>(dataReader["TopicViewShowTopCount"], 10);
                                bool nonResultSearchesShowTotal = SqlHelpers.GetSafeDBValue<bool>(dataReader["NonResultSearchesShowTotal"], true);
                                bool nonResultSearchesShowTop = SqlHelpers.GetSafeDBValue<bool>(dataReader["NonResultSearchesShowTop"], true);
                                int nonResultSearchesTopCount = SqlHelpers.GetSafeDBValue<int>(dataReader["NonResultSearchesTopCount"], 10);
                                bool searchResultsShowTop = SqlHelpers.GetSafeDBValue<bool>(dataReader["SearchResultsShowTop"], true);
                                int searchResultsTopCount = SqlHelpers.GetSafeDBValue<int>(dataReader["SearchResultsTopCount"], 10);
                                bool commentsShowTotal = SqlHelpers.GetSafeDBValue<bool>(dataReader["CommentsShowTotal"], true);
                                bool commentsShowAccepted = SqlHelpers.GetSafeDBValue<bool>(dataReader["CommentsShowAccepted"], true);
                                bool commentsShowHidden = SqlHelpers.GetSafeDBValue<bool>(dataReader["CommentsShowHidden"], true);
                                bool commentsShowPending = SqlHelpers.GetSafeDBValue<bool>(dataReader["CommentsShowPending"], true);
                                bool cshCallsShowTop = SqlHelpers.GetSafeDBValue<bool>(dataReader["CSHCallsShowTop"], true);
                                int cshCallsTopCount = SqlHelpers.GetSafeDBValue<int>(dataReader["CSHCallsTopCount"], 10);
                                bool browserStatsShowTop = SqlHelpers.GetSafeDBValue<bool>(dataReader["BrowserStatsShowTop"], true);
                                int browserStatsTopCount = SqlHelpers.GetSafeDBValue<int>(dataReader["BrowserStatsTopCount"], 10);
                                bool operatingSystemsStatsShowTop = SqlHelpers.GetSafeDBValue<bool>(dataReader["OperatingSystemsStatsShowTop"], true);
                                int operatingSystemsStatsTopCount = SqlHelpers.GetSafeDBValue<int>(dataReader["OperatingSystemsStatsTopCount"], 10);
                                bool activeUsersShowTotal = SqlHelpers.GetSafeDBValue<bool>(dataReader["ActiveUsersShowTotal"], true);

                                docElement.SetAttribute("TopicViewShowTotal", topicViewShowTotal);
                                docElement.SetAttribute("TopicViewShowTop", topicViewShowTop);
                                docElement.SetAttribute("TopicViewShowTopCount", topicViewShowTopCount);
                                docElement.SetAttribute("NonResultSearchesShowTotal", nonResultSearchesShowTotal);
                                docElement.SetAttribute("NonResultSearchesShowTop", nonResultSearchesShowTop);
                                docElement.SetAttribute("NonResultSearchesTopCount", nonResultSearchesTopCount);
                                docElement.SetAttribute("SearchResultsShowTop", searchResultsShowTop);
                                docElement.SetAttribute("SearchResultsTopCount", searchResultsTopCount);
                                docElement.SetAttribute("CommentsShowTotal", commentsShowTotal);
                                docElement.SetAttribute("CommentsShowAccepted", commentsShowAccepted);
                                docElement.SetAttribute("CommentsShowHidden", commentsShowHidden);
                                docElement.SetAttribute("CommentsShowPending", commentsShowPending);
                                docElement.SetAttribute("CSHCallsShowTop", cshCallsShowTop);
                                docElement.SetAttribute("CSHCallsTopCount", cshCallsTopCount);
                                docElement.SetAttribute("BrowserStatsShowTop", browserStatsShowTop);
                                docElement.SetAttribute("BrowserStatsTopCount", browserStatsTopCount);
                                docElement.SetAttribute("OperatingSystemsStatsShowTop", operatingSystemsStatsShowTop);
                                docElement.SetAttribute("OperatingSystemsStatsTopCount", operatingSystemsStatsTopCount);
                                docElement.SetAttribute("ActiveUsersShowTotal", activeUsersShowTotal);
                            }
                        }
                        else
                        {
                            noSetting = true;
                        }
                    }
                    if (noSetting)
                    {
                        // The insert uses the connection already open in this using block. The
                        // retry then goes through the normal path and reads the new row on a fresh
                        // connection.
                        InsertDefaultManifest(database.Connection, projectSetupId);
                        return GetManifestSetup(liveHelpKey);
                    }
                }
            }
            // A copy is returned so callers get a node of their own rather than the one held by
            // docElement.
            return docElement.Node.Clone();
        }
        #endregion
    }
}
