/*
 * Reads the Feedback database for the LiveHelp server controller, turns comment rows into XML
 * nodes, and gates each LiveHelp key behind its licence. Lookups work by LiveHelp key, topic path,
 * user Guid or e-mail address, in one of two ways: SqlHelpers.SqlSelect over ConnectionString,
 * which returns rows as dictionaries, or a DatabaseWrapper built from mServer, mDatabase,
 * mUsername and mPassword with a DbDataReader. When no row matches, a lookup returns a fallback
 * (0, null, Guid.Empty, false or true) and does not throw. ThrowOnKeyNotActivatedOrInvalid checks
 * the key with the licence controller and, on a Feedback server, keeps the licence period in
 * ProjectSetup, with GetLicenseEnd working out the end of that period.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;
using System.Net.Mime;

using TELTATRO.CoreKit;
using TELTATRO.LicensingKit;
using TELTATRO.LicensingKeyKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyGeneratorKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.SqlKit;
using TELTATRO.TaskSchedulerKit;
using TELTATRO.XmlKit;
using TELTATRO.IndexingKit;
using TELTATRO.IndexingQueryKit;
using TELTATRO.WebServiceKit;

namespace TELTATRO.LiveHelpServerKit
{
    public partial class LiveHelpServerController: Controller
    {
        /// <summary>
        /// True when a UserProfile row has this Guid and its Guid column is not null. Only the
        /// first row returned is looked at.
        /// </summary>
        private bool DoesUserExist(Guid guid)
        {
            Object obj = null;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("Guid", guid);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Guid", "Guid = @Guid", dbValues);
            if (list.Count > 0)
            {
                obj = list[0]["Guid"];
            }
            return obj != null;
        }

        /// <summary>
        /// Guid.Empty means no profile has this address. If several profiles share it, the first
        /// row returned wins.
        /// </summary>
        private Guid GetGuid(String emailAddress)
        {
            Guid guid = Guid.Empty;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("EmailAddress", emailAddress);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Guid", "EmailAddress = @EmailAddress", dbValues);
            if (list.Count > 0)
            {
                guid = (Guid) list[0]["Guid"];
            }
            return guid;
        }

        /// <summary>
        /// The join to ProjectSetup limits the match to the help system that owns the key, so the
        /// same topic path under two keys gives two different topics. When nothing matches, the
        /// result is 0 and topicTitle stays null, so callers should treat 0 as "unknown topic".
        /// </summary>
        private int GetTopicID(String liveHelpKey, String topicPath, out String topicTitle)
        {
            int topicId = 0;
            topicTitle = null;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText =
@"
SELECT     Topic.ID, Topic.TopicTitle
FROM         Topic INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND (Topic.TopicPath = @TopicPath)
";

                    db.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    db.AddWithValue(dbCommand, "@TopicPath", topicPath);

                    using (DbDataReader dbr = dbCommand.ExecuteReader())
                    {
                        // Only the first matching row is read, and any further rows are ignored.
                        if (dbr.Read())
                        {
                            DbDataReaderWrapper dbrw = new DbDataReaderWrapper(dbr);
                            topicId = dbrw.GetInt(dbr.GetOrdinal("ID"));
                            topicTitle = dbrw.GetString(dbr.GetOrdinal("TopicTitle"));
                        }
                    }
                }
            }

            return topicId;
        }

        /// <summary>
        /// 0 means no ProjectSetup row has this key. The ID is read with GetInt32, so the column
        /// must hold an int.
        /// </summary>
        private int GetProjectSetupID(String liveHelpKey)
        {
            int projectSetupId = 0;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText =
@"
SELECT     ID
FROM         ProjectSetup
WHERE     (LiveHelpKey = @LiveHelpKey)
";

                    db.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);

                    using (DbDataReader dbr = dbCommand.ExecuteReader())
                    {
                        if (dbr.Read())
                        {
                            projectSetupId = dbr.GetInt32(dbr.GetOrdinal("ID"));
                        }
                    }
                }
            }

            return projectSetupId;
        }

        /// <summary>
        /// false is both the result when the key has no row and the fallback handed to
        /// GetValueBool. GetProjectSettings uses the same default, so keep the two in step.
        /// </summary>
        private bool GetAnonymousCommentsEnabled(String liveHelpKey)
        {
            bool anonymousCommentsEnabled = false;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("LiveHelpKey", liveHelpKey);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "AnonymousCommentsEnabled", "LiveHelpKey = @LiveHelpKey", dbValues);
            if (list.Count > 0)
            {
                anonymousCommentsEnabled = SqlHelpers.GetValueBool(list[0], "AnonymousCommentsEnabled", false);
            }
            return anonymousCommentsEnabled;
        }

        /// <summary>
        /// Unlike the anonymous setting, this one defaults to true, both when no row matches and as
        /// the GetValueBool fallback.
        /// </summary>
        private bool GetFilteredCommentsEnabled(String liveHelpKey)
        {
            bool filteredCommentsEnabled = true;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("LiveHelpKey", liveHelpKey);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "FilteredCommentsEnabled", "LiveHelpKey = @LiveHelpKey", dbValues);
            if (list.Count > 0)
            {
                filteredCommentsEnabled = SqlHelpers.GetValueBool(list[0], "FilteredCommentsEnabled", true);
            }
            return filteredCommentsEnabled;
        }

        /// <summary>
        /// null when the key has no ProjectSetup row.
        /// </summary>
        private String GetAdminList(String liveHelpKey)
        {
            String value = null;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("LiveHelpKey", liveHelpKey);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "AdminList", "LiveHelpKey = @LiveHelpKey", dbValues);
            if (list.Count > 0)
            {
                value = SqlHelpers.GetValueString(list[0], "AdminList");
            }
            return value;
        }

        private StringList GetExcludedIPs(String liveHelpKey)
        {
            StringList excludedIPs = new StringList();
            // The returned list splits and joins its entries on ';'.
            excludedIPs.Delimiters = new char[] { ';' };

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    String cmdText = @"
SELECT     ExcludedIP.IPAddress
FROM         ExcludedIP INNER JOIN
                      ProjectSetup ON ExcludedIP.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey =  @LiveHelpKey)
";
                    // The parameter is added before CommandText is assigned. That works because
                    // parameters are bound when the command runs, not when the text is set.
                    db.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);

                    dbCommand.CommandText = cmdText;
                    using (DbDataReader dbr = dbCommand.ExecuteReader())
                    {
                        // Each ExcludedIP row of the key's project adds one entry. A null
                        // IPAddress is added as null, and a key with no rows gives an empty list.
                        while (dbr.Read())
                        {
                            String ipAddress = SqlHelpers.GetSafeDBValue<string>(dbr["IPAddress"], null);
                            excludedIPs.Add(ipAddress);
                        }
                    }
                }
            }
            return excludedIPs;
        }

        /// <summary>
        /// The column is chosen from the enum member's name: a member named Comment would read
        /// NotifyCommentEnabled. If ExecuteScalar finds no row it returns null, and defaultValue is
        /// used. This is the only lookup here that passes ExecContext to DatabaseWrapper.
        /// </summary>
        private bool GetNotificationEnabled(NotificationType notificationType, String liveHelpKey, bool defaultValue)
        {
            using (DatabaseWrapper db = new DatabaseWrapper(this.ExecContext, mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    dbCommand.CommandText =
String.Format(
@"
SELECT Notify{0}Enabled
FROM ProjectSetup
WHERE LiveHelpKey = @LiveHelpKey
", notificationType.ToString());

                    db.AddWithValue(dbCommand, "LiveHelpKey", liveHelpKey);
                    Object oValue = dbCommand.ExecuteScalar();
                    bool bValue = SqlHelpers.GetSafeDBValue<bool>(oValue, defaultValue);

                    return bValue;
                }
            }
        }

        /// <summary>
        /// Reads all five project settings in one query. Without a row, the fallbacks are anonymous
        /// false, filtered true, rating true and both lists null. These match
        /// GetAnonymousCommentsEnabled and GetFilteredCommentsEnabled, so a change to one default
        /// has to be made in every place.
        /// </summary>
        private void GetProjectSettings(
            String liveHelpKey,
            out bool anonymousCommentsEnabled,
            out bool filteredCommentsEnabled,
            out bool ratingEnabled,
            out String reviewerList,
            out String adminList)
        {
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("LiveHelpKey", liveHelpKey);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "AnonymousCommentsEnabled, FilteredCommentsEnabled, RatingEnabled, ReviewerList, AdminList", "LiveHelpKey = @LiveHelpKey", dbValues);
            if (list.Count > 0)
            {
                anonymousCommentsEnabled = SqlHelpers.GetValueBool(list[0], "AnonymousCommentsEnabled", false);
                filteredCommentsEnabled = SqlHelpers.GetValueBool(list[0], "FilteredCommentsEnabled", true);
                ratingEnabled = SqlHelpers.GetValueBool(list[0], "RatingEnabled", true);
                reviewerList = SqlHelpers.GetValueString(list[0], "ReviewerList");
                adminList = SqlHelpers.GetValueString(list[0], "AdminList");
            }
            else
            {
                anonymousCommentsEnabled = false;
                filteredCommentsEnabled = true;
                ratingEnabled = true;
                reviewerList = null;
                adminList = null;
            }
        }

        /// <summary>
        /// Here the Guid parameter is passed as a string, while DoesUserExist passes the Guid
        /// itself. The result is null when no profile has the Guid.
        /// </summary>
        private String GetUsername(Guid guid)
        {
            String username = null;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add("Guid", guid.ToString());
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Username", "Guid = @Guid", dbValues);
            if (list.Count > 0)
            {
                username = SqlHelpers.GetValueString(list[0], "Username");
            }
            return username;
        }

        /// <summary>
        /// Looks the profile up by address through the column-named overload below, and returns
        /// null if none is found.
        /// </summary>
        public UserProfile GetUserProfile(String emailAddress)
        {
            return GetUserProfile("EmailAddress", emailAddress);
        }

        /// <summary>
        /// Same as the address overload, but keyed on the Guid column.
        /// </summary>
        public UserProfile GetUserProfile(Guid guid)
        {
            return GetUserProfile("Guid", guid);
        }

        private UserProfile GetUserProfile(String columnName, Object value)
        {
            UserProfile userProfile = null;
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add(columnName, value);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Guid, PendingGuid, SecretGuid, Timestamp, Status, Username, EmailAddress, PendingEmailAddress, UILanguageOrder, CommentReplyNotification, CommentSameTopicNotification, CommentSameHelpSystemNotification, Fields", String.Format("{0} = @{0}", columnName), dbValues);
            if (list.Count > 0)
            {
                // Every value goes into Items as a string. Guids, the timestamp, the status and
                // the three notification flags are converted with ToString.
                userProfile = new UserProfile(null);
                userProfile.Items["Guid"] = SqlHelpers.GetValueGuid(list[0], "Guid").ToString();
                userProfile.Items["PendingGuid"] = SqlHelpers.GetValueGuid(list[0], "PendingGuid").ToString();
                userProfile.Items["SecretGuid"] = SqlHelpers.GetValueGuid(list[0], "SecretGuid").ToString();
                // DateTime.ToString() with no arguments uses the current culture, so the stored
                // text depends on the server's culture settings.
                userProfile.Items["Timestamp"] = SqlHelpers.GetValueDateTime(list[0], "Timestamp").ToString();
                // -1 marks a missing Status. It matches no UserProfileStatus value.
                userProfile.Items["Status"] = SqlHelpers.GetValueInt(list[0], "Status", -1).ToString();
                userProfile.Items["Username"] = SqlHelpers.GetValueString(list[0], "Username");
                userProfile.Items["EmailAddress"] = SqlHelpers.GetValueString(list[0], "EmailAddress");
                userProfile.Items["PendingEmailAddress"] = SqlHelpers.GetValueString(list[0], "PendingEmailAddress");
                userProfile.Items["UILanguageOrder"] = SqlHelpers.GetValueString(list[0], "UILanguageOrder");
                userProfile.Items["CommentReplyNotification"] = SqlHelpers.GetValueBool(list[0], "CommentReplyNotification", false).ToString();
                userProfile.Items["CommentSameTopicNotification"] = SqlHelpers.GetValueBool(list[0], "CommentSameTopicNotification", false).ToString();
                userProfile.Items["CommentSameHelpSystemNotification"] = SqlHelpers.GetValueBool(list[0], "CommentSameHelpSystemNotification", false).ToString();
                // Fields holds XML. It is parsed and loaded only after all Items are set.
                // Malformed XML makes LoadXml throw an XmlException, and the whole lookup fails
                // with it.
                String fields = SqlHelpers.GetValueString(list[0], "Fields");
                if (fields != null)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(fields);
                    userProfile.Load(xmlDoc);
                }
            }
            return userProfile;
        }

        /// <summary>
        /// Builds one profile per matching row with the same mapping as the single-profile lookup,
        /// so the two column lists and mappings must change together. The list is empty when
        /// nothing matches.
        /// </summary>
        public List<UserProfile> GetUserProfiles(String columnName, Object value)
        {
            List<UserProfile> userProfiles = new List<UserProfile>();
            Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
            dbValues.Add(columnName, value);
            List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "UserProfile", "Guid, PendingGuid, SecretGuid, Timestamp, Status, Username, EmailAddress, PendingEmailAddress, UILanguageOrder, CommentReplyNotification, CommentSameTopicNotification, CommentSameHelpSystemNotification, Fields", String.Format("{0} = @{0}", columnName), dbValues);
            if (list.Count > 0)
            {
                foreach (Dictionary<String, Object> values in list)
                {
                    UserProfile userProfile = new UserProfile(null);
                    userProfile.Items["Guid"] = SqlHelpers.GetValueGuid(values, "Guid").ToString();
                    userProfile.Items["PendingGuid"] = SqlHelpers.GetValueGuid(values, "PendingGuid").ToString();
                    userProfile.Items["SecretGuid"] = SqlHelpers.GetValueGuid(values, "SecretGuid").ToString();
                    userProfile.Items["Timestamp"] = SqlHelpers.GetValueDateTime(values, "Timestamp").ToString();
                    userProfile.Items["Status"] = SqlHelpers.GetValueInt(values, "Status", -1).ToString();
                    userProfile.Items["Username"] = SqlHelpers.GetValueString(values, "Username");
                    userProfile.Items["EmailAddress"] = SqlHelpers.GetValueString(values, "EmailAddress");
                    userProfile.Items["PendingEmailAddress"] = SqlHelpers.GetValueString(values, "PendingEmailAddress");
                    userProfile.Items["UILanguageOrder"] = SqlHelpers.GetValueString(values, "UILanguageOrder");
                    userProfile.Items["CommentReplyNotification"] = SqlHelpers.GetValueBool(values, "CommentReplyNotification", false).ToString();
                    userProfile.Items["CommentSameTopicNotification"] = SqlHelpers.GetValueBool(values, "CommentSameTopicNotification", false).ToString();
                    userProfile.Items["CommentSameHelpSystemNotification"] = SqlHelpers.GetValueBool(values, "CommentSameHelpSystemNotification", false).ToString();
                    String fields = SqlHelpers.GetValueString(values, "Fields");
                    if (fields != null)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(fields);
                        userProfile.Load(xmlDoc);
                    }
                    userProfiles.Add(userProfile);
                }

            }
            return userProfiles;
        }

        /// <summary>
        /// Collects the DISTINCT addresses of users who have commented on the topic and set
        /// CommentSameTopicNotification. No one is left out, so the author of a new comment is on
        /// the list if they opted in. A null address is added as null.
        /// </summary>
        private List<String> GetUsersForCommentSameTopicNotification(int topicID)
        {
            List<String> list = new List<String>();
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    String cmdText = @"
SELECT DISTINCT UserProfile.EmailAddress
FROM         Comment INNER JOIN
                      UserProfile ON Comment.UserGuid = UserProfile.Guid
WHERE     (Comment.TopicID = @TopicID) AND (UserProfile.CommentSameTopicNotification = @CommentSameTopicNotification)
";
                    db.AddWithValue(dbCommand, "@TopicID", topicID);
                    db.AddWithValue(dbCommand, "@CommentSameTopicNotification", true);

                    dbCommand.CommandText = cmdText;
                    using (DbDataReader dbr = dbCommand.ExecuteReader())
                    {
                        while (dbr.Read())
                        {
                            list.Add(SqlHelpers.GetSafeDBValue<string>(dbr["EmailAddress"], null));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Does the same across every topic of the help system that owns the key. The Topic and
        /// ProjectSetup joins lead from each comment to the key, and DISTINCT keeps a user who
        /// commented on several topics to one entry.
        /// </summary>
        private List<String> GetUsersForCommentSameHelpSystemNotification(String liveHelpKey)
        {
            List<String> list = new List<String>();
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    String cmdText = @"
SELECT DISTINCT UserProfile.EmailAddress
FROM         Comment INNER JOIN
                      Topic ON Comment.TopicID = Topic.ID INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID INNER JOIN
                      UserProfile ON Comment.UserGuid = UserProfile.Guid
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND 
                      (UserProfile.CommentSameHelpSystemNotification = @CommentSameHelpSystemNotification)
";
                    db.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                    db.AddWithValue(dbCommand, "@CommentSameHelpSystemNotification", true);

                    dbCommand.CommandText = cmdText;
                    using (DbDataReader dbr = dbCommand.ExecuteReader())
                    {
                        while (dbr.Read())
                        {
                            list.Add(SqlHelpers.GetSafeDBValue<string>(dbr["EmailAddress"], null));
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A comment is looked up by its Guid CommentID. If no row matches, the new CommentData is
        /// returned unfilled. For null columns it gets the fallbacks below: Guid.Empty, a TopicID
        /// of -1, null strings and DateTime.MinValue.
        /// </summary>
        private CommentData GetCommentData(Guid commentGuid)
        {
            CommentData commentData = new CommentData();
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand dbCommand = db.CreateCommand())
                {
                    String cmdText = @"
SELECT     ParentCommentID, TopicID, UserGuid, Username, Timestamp, Subject, Comment
FROM         Comment
WHERE     (CommentID = @CommentID)
";

                    db.AddWithValue(dbCommand, "@CommentID", commentGuid);

                    dbCommand.CommandText = cmdText;
                    using (DbDataReader dbr = dbCommand.ExecuteReader())
                    {
                        if (dbr.Read())
                        {
                            commentData.ParentCommentID = SqlHelpers.GetSafeDBValue<Guid>(dbr["ParentCommentID"], Guid.Empty);
                            commentData.TopicID = SqlHelpers.GetSafeDBValue<int>(dbr["TopicID"], -1);
                            commentData.UserGuid = SqlHelpers.GetSafeDBValue<Guid>(dbr["UserGuid"], Guid.Empty);
                            commentData.Username = SqlHelpers.GetSafeDBValue<string>(dbr["Username"], null);
                            commentData.Timestamp = SqlHelpers.GetSafeDBValue<DateTime>(dbr["Timestamp"], DateTime.MinValue);
                            commentData.Subject = SqlHelpers.GetSafeDBValue<string>(dbr["Subject"], null);
                            commentData.Comment = SqlHelpers.GetSafeDBValue<string>(dbr["Comment"], null);
                        }
                    }
                }
            }
            return commentData;
        }

        /// <summary>
        /// The tid is Base64 of UTF-8 text whose fields are joined by newlines, and the topic path
        /// is the third field. For example, text "K\nV\nP\nT" gives "P". Text with only two fields
        /// gives null, because Decode pads the array to four. A tid that is not Base64 throws a
        /// FormatException.
        /// </summary>
        private String GetTopicPath(String tid)
        {
            LiveHelpTopicDecryptedId lhtdi = new LiveHelpTopicDecryptedId(tid);
            return lhtdi.Topic;
        }

        /// <summary>
        /// The key is the first field. The split is limited to two parts, so any remaining fields
        /// stay together in the second element and do not affect the key.
        /// </summary>
        public String GetLiveHelpKey(String pid)
        {
            LiveHelpOutputDecryptedId lhodi = new LiveHelpOutputDecryptedId(pid);
            return lhodi.Key;
        }

        private void FillCommentNode(XmlNode commentNode, Dictionary<String, Object> result, bool anonymousCommentsEnabled)
        {
            // Reads one comment row as a dictionary. The reader-based overload below writes the
            // same attributes, so changes go into both.
            Guid userGuid = SqlHelpers.GetValueGuid(result, "UserGuid");
            String username = SqlHelpers.GetValueString(result, "Username");
            Guid commentID = SqlHelpers.GetValueGuid(result, "CommentID");
            Guid parentCommentID = SqlHelpers.GetValueGuid(result, "ParentCommentID");
            String subject = SqlHelpers.GetValueString(result, "Subject");
            DateTime timestamp = SqlHelpers.GetValueDateTime(result, "Timestamp");
            String comment = SqlHelpers.GetValueString(result, "Comment");
            // A missing Status falls back to -1. Cast to the byte-based CommentStatus, that
            // becomes 255, which is the value written to the Status attribute.
            CommentStatus commentStatus = (CommentStatus) SqlHelpers.GetValueInt(result, "Status", -1);
            String tempusername = null;

            // "\r\n" is replaced first so a Windows line break turns into one space. For example,
            // "a\r\nb" becomes "a b". In the other order, the "\n" would go first and leave "a\r
            // b".
            comment = comment.Replace("\r\n", " ");
            comment = comment.Replace("\n", " ");

            // With anonymous comments on, the name stored with the comment is shown. Otherwise the
            // profile's current Username is fetched by UserGuid, one extra query per comment, and
            // gives null if the profile no longer exists.
            if (anonymousCommentsEnabled)
            {
                tempusername = username;
            }
            else
            {
                tempusername = GetUsername(userGuid);
            }

            XmlNodeWrapper.SetAttributeString(commentNode, "User", tempusername);
            XmlNodeWrapper.SetAttributeString(commentNode, "Subject", subject);
            XmlNodeWrapper.SetAttribute(commentNode, "Date", timestamp);
            // DateUTC is written with the fixed en-US culture, so clients get the same format
            // whatever the server's culture. Date is written by XmlNodeWrapper.SetAttribute.
            XmlNodeWrapper.SetAttributeString(commentNode, "DateUTC", timestamp.ToUniversalTime().ToString(new CultureInfo("en-us")));
            XmlNodeWrapper.SetAttribute(commentNode, "Status", (Byte) commentStatus);
            XmlNodeWrapper.SetAttributeString(commentNode, "CommentID", commentID.ToString());
            // Top-level comments have an empty parent Guid and so get no ParentID attribute.
            // Clients can tell replies by whether ParentID is present.
            if (parentCommentID != Guid.Empty)
            {
                XmlNodeWrapper.SetAttributeString(commentNode, "ParentID", parentCommentID.ToString());
            }

            // The body goes in a child element, not an attribute. It holds the comment text with
            // line breaks replaced by spaces.
            XmlNode bodyNode = XmlNodeWrapper.AddChild(commentNode, "Body");
            bodyNode.InnerText = comment;
        }

        private void FillCommentNode(XmlNode commentNode, DbDataReader dbr, bool anonymousCommentsEnabled)
        {
            // Same output as the dictionary overload, but read straight from an open reader.
            // Because of that, the GetUsername query below runs while this reader is still open.
            Guid userGuid = SqlHelpers.GetSafeDBValue<Guid>(dbr["UserGuid"], Guid.Empty);
            String username = SqlHelpers.GetSafeDBValue<string>(dbr["Username"], null);
            Guid commentID = SqlHelpers.GetSafeDBValue<Guid>(dbr["CommentID"], Guid.Empty);
            Guid parentCommentID = SqlHelpers.GetSafeDBValue<Guid>(dbr["ParentCommentID"], Guid.Empty);
            String subject = SqlHelpers.GetSafeDBValue<string>(dbr["Subject"], null);
            DateTime timestamp = SqlHelpers.GetSafeDBValue<DateTime>(dbr["Timestamp"], DateTime.MinValue);
            String comment = SqlHelpers.GetSafeDBValue<string>(dbr["Comment"], null);
            // Unlike the dictionary overload, a missing Status falls back to New (0) here, not -1.
            Byte status = SqlHelpers.GetSafeDBValue<Byte>(dbr["Status"], (Byte)CommentStatus.New);
            CommentStatus commentStatus = (CommentStatus)status;
            String tempusername = null;

            comment = comment.Replace("\r\n", " ");
            comment = comment.Replace("\n", " ");

            if (anonymousCommentsEnabled)
            {
                tempusername = username;
            }
            else
            {
                tempusername = GetUsername(userGuid);
            }

            XmlNodeWrapper.SetAttributeString(commentNode, "User", tempusername);
            XmlNodeWrapper.SetAttributeString(commentNode, "Subject", subject);
            XmlNodeWrapper.SetAttribute(commentNode, "Date", timestamp);
            XmlNodeWrapper.SetAttributeString(commentNode, "DateUTC", timestamp.ToUniversalTime().ToString(new CultureInfo("en-us")));
            XmlNodeWrapper.SetAttribute(commentNode, "Status", (Byte)commentStatus);
            XmlNodeWrapper.SetAttributeString(commentNode, "CommentID", commentID.ToString());
            if (parentCommentID != Guid.Empty)
            {
                XmlNodeWrapper.SetAttributeString(commentNode, "ParentID", parentCommentID.ToString());
            }

            XmlNode bodyNode = XmlNodeWrapper.AddChild(commentNode, "Body");
            bodyNode.InnerText = comment;
        }

        private bool TestExcludeIPAddress(String liveHelpKey, String ipAddress)
        {
            List<String> excludedIPs = GetExcludedIPs(liveHelpKey);
            foreach (String strPattern in excludedIPs)
            {
                String pattern = String.Format("^{0}$", Regex.Escape(strPattern));
                pattern = pattern.Replace("\\*", @"\d{1,3}");
                if (Regex.IsMatch(ipAddress, pattern))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Every path either returns true or throws a LiveHelpServerException. An invalid key gives
        /// Error. On a Feedback server, an expired period gives KeyExpired, and a missing Months
        /// value or a failed update gives GeneralFailure.
        /// </summary>
        private bool ThrowOnKeyNotActivatedOrInvalid(String liveHelpKey)
        {
            // Create a license controller
            String requestUrl = null;
            if (WebApplication.Shared != null)
            {
                // Without a shared web application, the licence controller is given a null request
                // URL.
                requestUrl = WebApplication.Shared.RequestUrl.ToString();
            }

            LiveHelpServerLicenseController licenseController =
                new LiveHelpServerLicenseController(requestUrl, mConfiguration.IsTorbeTraMode);

            // Verify Key
            bool isNotActivated = false;
            if (!licenseController.VerifyUserKey(liveHelpKey, out isNotActivated))
            {
                throw new LiveHelpServerException(LHSS.InvalidKey, LiveHelpExceptionCode.Error);
            }
            else
            {
                // If key not activated
                if (isNotActivated)
                {
                    // A key that is valid but not yet activated passes without any licence-period
                    // check.
                    return true;
                }
                else
                {
                    // If it is not Feedback key then do not verify the license
                    if (!mIsTorbeTraFeedbackServer)
                    {
                        // Licence periods are only kept when mIsTorbeTraFeedbackServer is set.
                        // Elsewhere a verified key passes here.
                        return true;
                    }

                    // Else verify license
                    DateTime licenseStart = DateTime.MinValue;
                    DateTime licenseEnd = DateTime.MinValue;
                    // One moment is taken and used for every comparison and insert below, so a new
                    // row's start and end are exactly 14 days apart.
                    DateTime now = DateTime.Now;

                    // Get Data
                    Dictionary<String, Object> dbValues = new Dictionary<String, Object>();
                    dbValues.Add("LiveHelpKey", liveHelpKey);
                    List<Dictionary<String, Object>> list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", 
                                    "StartTime, EndTime, Months", "LiveHelpKey = @LiveHelpKey", dbValues);

                    // If no results
                    if (list.Count == 0)
                    {
                        // Insert a new row into ProjectSetup
                        Dictionary<String, Object> values = new Dictionary<String, Object>();
                        values.Add("LiveHelpKey", liveHelpKey);
                        values.Add("StartTime", now);
                        values.Add("EndTime", now.AddDays(14));
                        SqlHelpers.SqlInsert(ConnectionString, "ProjectSetup", values);

                        return true;
                    }

                    // If results, Get values
                    licenseEnd = SqlHelpers.GetValueDateTime(list[0], "EndTime");
                    // Once EndTime is set, it alone decides the outcome, and Months and StartTime
                    // are no longer read. To change Months for a key that already has an end,
                    // EndTime has to be cleared.
                    if (licenseEnd != DateTime.MinValue)
                    {
                        if (licenseEnd > now)
                        {
                            return true;
                        }
                        else
                        {
                            throw new LiveHelpServerException(LHSS.ExpiredKey, LiveHelpExceptionCode.KeyExpired);
                        }
                    }

                    // Get license start
                    licenseStart = SqlHelpers.GetValueDateTime(list[0], "StartTime");
                    // An empty StartTime counts as now, so the period starts at the first check
                    // made after Months is filled in.
                    if (licenseStart == DateTime.MinValue)
                    {
                        licenseStart = now;
                    }

                    // Get license months
                    int months = SqlHelpers.GetValueInt(list[0], "Months", -1);
                    // -1 is the fallback for a missing Months value. The check cannot go on
                    // without it, so this is reported as an internal error.
                    if (months == -1)
                    {
                        throw new LiveHelpServerException(LHSS.InternalError, LiveHelpExceptionCode.GeneralFailure);
                    }

                    // Get license end from start and months
                    licenseEnd = GetLicenseEnd(licenseStart, months);

                    // Update table
                    Dictionary<String, Object> updateValues = new Dictionary<String, Object>();
                    updateValues.Add("StartTime", licenseStart);
                    updateValues.Add("EndTime", licenseEnd);
                    Dictionary<String, Object> condValues = new Dictionary<String, Object>();
                    condValues.Add("LiveHelpKey", liveHelpKey);
                    // The computed start and end are written back, so later checks take the
                    // EndTime branch above. The value SqlUpdate returns must be exactly 1, since
                    // the key should match a single row. Any other value is treated as a failure.
                    int ret = SqlHelpers.SqlUpdate(ConnectionString, "ProjectSetup", updateValues, null, "LiveHelpKey = @LiveHelpKey", condValues);

                    // If it was correctly updated
                    if (ret == 1)
                    {
                        return true;
                    }
                    else
                    {
                        throw new LiveHelpServerException(LHSS.InternalError, LiveHelpExceptionCode.GeneralFailure);
                    }
                }
            }
        }

        /// <summary>
        /// If the start is the last day of its month, the end is kept on the last day of the target
        /// month. For example, starting on the 30th of a 30-day month with 1 month: the next day is
        /// the 1st, one month later is the 1st, and one day back is the 31st when that month has 31
        /// days. A plain AddMonths would give the 30th.
        /// </summary>
        private DateTime GetLicenseEnd(DateTime licenseStart, int licenseMonths)
        {
            DateTime licenseEnd = DateTime.MinValue;

            if (licenseStart.AddDays(1).Day == 1)
            {
                licenseEnd = licenseStart;
                licenseEnd = licenseEnd.AddDays(1);
                licenseEnd = licenseEnd.AddMonths(licenseMonths);
                licenseEnd = licenseEnd.AddDays(-1);
            }
            else
            {
                // On any other day, AddMonths keeps the day number, or clamps it to the end of a
                // shorter month. For example, the 29th plus one month into a 28-day month gives
                // the 28th.
                licenseEnd = licenseStart.AddMonths(licenseMonths);
            }

            return licenseEnd;
        }
    }
}
