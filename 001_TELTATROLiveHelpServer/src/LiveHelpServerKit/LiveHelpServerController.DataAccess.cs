/*
 * Reads and writes one project's live help data. The project is found from its live help key, and
 * most manifest methods first check that the key is valid. AcquireProjectSetupID turns the key
 * into a ProjectSetup ID and creates that row when it is missing, so callers that skip the key
 * check can still add projects. Queries either open their own DatabaseWrapper connection from the
 * mServer, mDatabase, mUsername and mPassword fields, or go through SqlHelpers with
 * ConnectionString, so no two methods share a connection or transaction. Manifest settings, tasks
 * and project users travel as XML attributes, and tasks round-trip through GetManifestTasks and
 * UpdateManifestTasks. Topic deletion spreads over the stats tables and a Pulse page, and search
 * queries are stored as get-or-create term and stem rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

using TELTATRO.CoreKit;
using TELTATRO.SqlKit;
using TELTATRO.XmlKit;
using TELTATRO.LicensingKit;
using TELTATRO.WebServiceKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpKeyGeneratorKit;
using TELTATRO.LiveHelpKeyKit;
using System.Net.Mail;
using System.Xml;
using System.Web;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.IO;
using TELTATRO.TaskSchedulerKit;
using TELTATRO.IndexingQueryKit;
using TELTATRO.IndexingKit;

namespace TELTATRO.LiveHelpServerKit
{
   //-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//
   //
   //  public class LiveHelpServerController
   //
   //-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//-//
   public partial class LiveHelpServerController : Controller
   {
      /// <summary>
      /// Writes a project's report display settings from the attributes of manifestSetupNode into
      /// its ManifestSetup row. Each missing attribute falls back to a default, true for flags and
      /// 10 for counts, so a bare node resets every setting. The statement is an UPDATE only: if
      /// the project has no ManifestSetup row, nothing changes and no error is raised.
      /// </summary>
      protected void UpdateManifestSetup(string liveHelpKey, XmlNode manifestSetupNode)
      {
         // The key check comes before AcquireProjectSetupID, so an invalid key is rejected before
         // it can create a ProjectSetup row. A false result is raised as LiveHelpServerException.
         if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
         {
            throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
         }

         // For a key with no project yet, this creates the ProjectSetup row along with its
         // notification and default manifest rows.
         int projectSetupID = AcquireProjectSetupID(liveHelpKey);

         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();

            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"UPDATE ManifestSetup SET TopicViewShowTotal = @TopicViewShowTotal, TopicViewShowTop = @TopicViewShowTop, TopicViewShowTopCount = @TopicViewShowTopCount, 
                                NonResultSearchesShowTotal = @NonResultSearchesShowTotal, NonResultSearchesShowTop = @NonResultSearchesShowTop, NonResultSearchesTopCount = @NonResultSearchesTopCount,
                                SearchResultsShowTop = @SearchResultsShowTop, SearchResultsTopCount = @SearchResultsTopCount, CommentsShowTotal = @CommentsShowTotal, 
                                CommentsShowAccepted = @CommentsShowAccepted, CommentsShowHidden = @CommentsShowHidden, CommentsShowPending = @CommentsShowPending,
                                CSHCallsShowTop = @CSHCallsShowTop, CSHCallsTopCount = @CSHCallsTopCount, BrowserStatsShowTop = @BrowserStatsShowTop, BrowserStatsTopCount = @BrowserStatsTopCount,
                                OperatingSystemsStatsShowTop = @OperatingSystemsStatsShowTop, OperatingSystemsStatsTopCount = @OperatingSystemsStatsTopCount, ActiveUsersShowTotal = @ActiveUsersShowTotal
                                WHERE ProjectSetupID = @ProjectSetupID";

               dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);
               // Example: a node with only TopicViewShowTopCount="25" stores 25 in that column,
               // and true or 10 in every other column.
               dbw.AddWithValue(dbCommand, "@TopicViewShowTotal", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "TopicViewShowTotal", true));
               dbw.AddWithValue(dbCommand, "@TopicViewShowTop", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "TopicViewShowTop", true));
               dbw.AddWithValue(dbCommand, "@TopicViewShowTopCount", XmlNodeWrapper.GetAttributeInt(manifestSetupNode, "TopicViewShowTopCount", 10));
               dbw.AddWithValue(dbCommand, "@NonResultSearchesShowTotal", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "NonResultSearchesShowTotal", true));
               dbw.AddWithValue(dbCommand, "@NonResultSearchesShowTop", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "NonResultSearchesShowTop", true));
               dbw.AddWithValue(dbCommand, "@NonResultSearchesTopCount", XmlNodeWrapper.GetAttributeInt(manifestSetupNode, "NonResultSearchesTopCount", 10));
               dbw.AddWithValue(dbCommand, "@SearchResultsShowTop", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "SearchResultsShowTop", true));
               dbw.AddWithValue(dbCommand, "@SearchResultsTopCount", XmlNodeWrapper.GetAttributeInt(manifestSetupNode, "SearchResultsTopCount", 10));
               dbw.AddWithValue(dbCommand, "@CommentsShowTotal", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "CommentsShowTotal", true));
               dbw.AddWithValue(dbCommand, "@CommentsShowAccepted", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "CommentsShowAccepted", true));
               dbw.AddWithValue(dbCommand, "@CommentsShowHidden", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "CommentsShowHidden", true));
               dbw.AddWithValue(dbCommand, "@CommentsShowPending", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "CommentsShowPending", true));
               dbw.AddWithValue(dbCommand, "@CSHCallsShowTop", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "CSHCallsShowTop", true));
               dbw.AddWithValue(dbCommand, "@CSHCallsTopCount", XmlNodeWrapper.GetAttributeInt(manifestSetupNode, "CSHCallsTopCount", 10));
               dbw.AddWithValue(dbCommand, "@BrowserStatsShowTop", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "BrowserStatsShowTop", true));
               dbw.AddWithValue(dbCommand, "@BrowserStatsTopCount", XmlNodeWrapper.GetAttributeInt(manifestSetupNode, "BrowserStatsTopCount", 10));
               dbw.AddWithValue(dbCommand, "@OperatingSystemsStatsShowTop", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "OperatingSystemsStatsShowTop", true));
               dbw.AddWithValue(dbCommand, "@OperatingSystemsStatsTopCount", XmlNodeWrapper.GetAttributeInt(manifestSetupNode, "OperatingSystemsStatsTopCount", 10));
               dbw.AddWithValue(dbCommand, "@ActiveUsersShowTotal", XmlNodeWrapper.GetAttributeBool(manifestSetupNode, "ActiveUsersShowTotal", true));

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Builds a ManifestTasks element with one Task child for each ManifestTasks row of the key's
      /// project. The element has the same shape that UpdateManifestTasks reads back, so a client
      /// can edit it and return it.
      /// </summary>
      protected XmlNode GetManifestTasks(string liveHelpKey)
      {
         if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
         {
            throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
         }

         int projectSetupId = AcquireProjectSetupID(liveHelpKey);

         XmlNodeCreator result = new XmlNodeCreator("ManifestTasks");

         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"SELECT Guid, DateFilterEnabled, DateFilterType, DateFilterFromTime, DateFilterFromDays, TaskTrigger, LastRunDate
                                       FROM ManifestTasks WHERE ProjectSetupID = @ProjectSetupID";

               dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupId);

               using (DbDataReader dbReader = dbCommand.ExecuteReader())
               {
                  while (dbReader.Read())
                  {
                     XmlNodeCreator task = new XmlNodeCreator("Task");

                     // Columns that are NULL yield the given default. The nullable types keep "no
                     // value" apart from real values such as false or 0.
                     string guid = SqlHelpers.GetSafeDBValue(dbReader["Guid"], string.Empty);
                     bool? dateFilterEnabled = SqlHelpers.GetSafeDBValue<bool?>(dbReader["DateFilterEnabled"], default(bool?));
                     int dateFilterType = SqlHelpers.GetSafeDBValue(dbReader["DateFilterType"], 0);
                     DateTime? dateFilterFromTime = SqlHelpers.GetSafeDBValue<DateTime?>(dbReader["DateFilterFromTime"], default(DateTime?));
                     int? dateFilterFromDays = SqlHelpers.GetSafeDBValue<int?>(dbReader["DateFilterFromDays"], default(int?));
                     string taskTrigger = SqlHelpers.GetSafeDBValue(dbReader["TaskTrigger"], string.Empty);
                     DateTime? lastRunDate = SqlHelpers.GetSafeDBValue<DateTime?>(dbReader["LastRunDate"], default(DateTime?));

                     // The id attribute carries the row's Guid, which UpdateManifestTasks uses to
                     // match the task to its row.
                     task.SetAttribute("id", guid);
                     task.SetAttribute("LastRunDate", lastRunDate);

                     // The date filter attributes are written only when the stored flag is true; a
                     // false or NULL flag writes none of them. DateFilterType is written only when
                     // above 0, which is the value stored when the attribute was absent. Example:
                     // a row with Enabled=1, Type=0 and FromDays=7 yields DateFilterEnabled and
                     // DateFilterFromDays only.
                     if (dateFilterEnabled.HasValue && dateFilterEnabled.Value)
                     {
                        task.SetAttribute("DateFilterEnabled", dateFilterEnabled);
                        if (dateFilterType > 0)
                        {
                           task.SetAttribute("DateFilterType", dateFilterType);
                        }
                        if (dateFilterFromTime.HasValue)
                        {
                           task.SetAttribute("DateFilterFromTime", dateFilterFromTime);
                        }
                        if (dateFilterFromDays.HasValue)
                        {
                           task.SetAttribute("DateFilterFromDays", dateFilterFromDays);
                        }
                     }

                     // TaskTrigger holds the inner XML of the task node saved by
                     // UpdateManifestTasks, so appending it restores the trigger child elements
                     // under Task.
                     if (!string.IsNullOrEmpty(taskTrigger))
                     {
                        task.AppendInnerXml(taskTrigger);
                     }

                     // The finished Task is copied into the result as serialized text through its
                     // OuterXml.
                     result.AppendInnerXml(task.Node.OuterXml);
                  }
               }
            }
         }

         return result.Node.Clone();
      }

      /// <summary>
      /// Makes the project's ManifestTasks rows match the Task children of manifestTasksNode.
      /// Stored ids are updated, new ids are inserted with a NULL LastRunDate, and stored ids
      /// missing from the node are deleted. Children with an empty or missing id are skipped, so
      /// they also don't keep their existing row.
      /// </summary>
      protected void UpdateManifestTasks(string liveHelpKey, XmlNode manifestTasksNode)
      {
         if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
         {
            throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
         }

         int projectSetupID = AcquireProjectSetupID(liveHelpKey);
         // This list of stored Guids is read once, before any write. It decides update versus
         // insert for each child and which rows the delete pass removes.
         StringList existingGuids = GetManifestTaskGuids(projectSetupID);

         StringList newGuids = new StringList();
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();

            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               foreach (XmlNode taskNode in manifestTasksNode)
               {
                  string guid = XmlNodeWrapper.GetAttributeString(taskNode, "id", string.Empty);
                  if (!string.IsNullOrEmpty(guid))
                  {
                     newGuids.Add(guid);
                     // Missing attributes fall back to sentinels: false, 0, DateTime.MinValue and
                     // -1. The last two are turned into null below.
                     bool dateFilterEnabled = XmlNodeWrapper.GetAttributeBool(taskNode, "DateFilterEnabled", false);
                     int dateFilterType = XmlNodeWrapper.GetAttributeInt(taskNode, "DateFilterType", 0);
                     DateTime dateFilterFromTime = XmlNodeWrapper.GetAttributeDateTime(taskNode, "DateFilterFromTime", DateTime.MinValue);
                     int dateFilterFromDays = XmlNodeWrapper.GetAttributeInt(taskNode, "DateFilterFromDays", -1);
                     // The task's whole inner XML is stored as the trigger text, which
                     // GetManifestTasks appends back unchanged.
                     string taskTrigger = taskNode.InnerXml;

                     // Parameters are added before CommandText is chosen because both statements
                     // use the same parameter names.
                     dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);
                     dbw.AddWithValue(dbCommand, "@Guid", guid);
                     dbw.AddWithValue(dbCommand, "@DateFilterEnabled", dateFilterEnabled);
                     dbw.AddWithValue(dbCommand, "@DateFilterType", dateFilterType);
                     // A sentinel becomes null, so the column gets no value. Example:
                     // DateFilterFromDays absent → -1 → null, while "0" is stored as 0.
                     dbw.AddWithValue(dbCommand, "@DateFilterFromTime", dateFilterFromTime == DateTime.MinValue ? null : (object)dateFilterFromTime);
                     dbw.AddWithValue(dbCommand, "@DateFilterFromDays", dateFilterFromDays == -1 ? null : (object)dateFilterFromDays);
                     dbw.AddWithValue(dbCommand, "@TaskTrigger", taskTrigger);

                     if (existingGuids.Contains(guid))
                     {
                        dbCommand.CommandText = @"UPDATE ManifestTasks SET DateFilterEnabled = @DateFilterEnabled, DateFilterType = @DateFilterType, DateFilterFromTime = @DateFilterFromTime, 
                                         DateFilterFromDays = @DateFilterFromDays, TaskTrigger = @TaskTrigger WHERE ProjectSetupID = @ProjectSetupID AND Guid = @Guid";
                     }
                     else
                     {
                        dbCommand.CommandText = @"INSERT INTO ManifestTasks (ProjectSetupID, Guid, DateFilterEnabled, DateFilterType, DateFilterFromTime, DateFilterFromDays, TaskTrigger, LastRunDate)
                                       VALUES (@ProjectSetupID, @Guid, @DateFilterEnabled, @DateFilterType, @DateFilterFromTime, @DateFilterFromDays, @TaskTrigger, NULL)";
                     }

                     dbCommand.ExecuteNonQuery();
                     // One command object is reused for every task. Clearing its parameters stops
                     // this task's values from piling up with the next task's identically named
                     // ones.
                     dbCommand.Parameters.Clear();
                  }
               }

               // delete removed tasks
               foreach (string guid in existingGuids)
               {
                  // Example: stored {A,B} and a node with {B,C} give an update of B, an insert of
                  // C, and here the delete of A.
                  if (!newGuids.Contains(guid))
                  {
                     dbCommand.CommandText = @"DELETE FROM ManifestTasks WHERE ProjectSetupID = @ProjectSetupID AND Guid = @Guid";
                     dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);
                     dbw.AddWithValue(dbCommand, "@Guid", guid);

                     dbCommand.ExecuteNonQuery();
                     dbCommand.Parameters.Clear();
                  }
               }
            }
         }
      }

      /// <summary>
      /// Lists the non-empty Guid values stored for the project. It uses its own connection, which
      /// is closed before UpdateManifestTasks opens another.
      /// </summary>
      private StringList GetManifestTaskGuids(int projectSetupID)
      {
         StringList result = new StringList();
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"SELECT Guid FROM ManifestTasks WHERE ProjectSetupID = @ProjectSetupID";

               dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);

               using (DbDataReader dbReader = dbCommand.ExecuteReader())
               {
                  while (dbReader.Read())
                  {
                     string guid = SqlHelpers.GetSafeDBValue(dbReader["Guid"], string.Empty);
                     if (!string.IsNullOrEmpty(guid))
                     {
                        result.Add(guid);
                     }
                  }
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Collects the EmailAddress of each ProjectUsers row of the project whose NotifyManifest
      /// flag is set, skipping NULL and empty addresses. The key is not validated here, and
      /// AcquireProjectSetupID creates a project for an unknown key.
      /// </summary>
      private StringList GetProjectUsersForManifest(string liveHelpKey)
      {
         int projectSetupID = AcquireProjectSetupID(liveHelpKey);
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();

            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               string sql = "SELECT EmailAddress FROM ProjectUsers WHERE ProjectSetupID = @ProjectSetupID AND NotifyManifest = 'True'";

               dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);

               dbCommand.CommandText = sql;
               using (DbDataReader dbReader = dbCommand.ExecuteReader())
               {
                  StringList result = new StringList(';');

                  while (dbReader.Read())
                  {
                     string emailAddress = SqlHelpers.GetSafeDBValue(dbReader["EmailAddress"], string.Empty);

                     if (!string.IsNullOrEmpty(emailAddress))
                     {
                        result.Add(emailAddress);
                     }
                  }

                  // Returning inside the using blocks still disposes the reader, the command and
                  // the connection on the way out.
                  return result;
               }
            }
         }
      }

      /// <summary>
      /// Stamps one task's LastRunDate with the server's local time from DateTime.Now. A guid with
      /// no matching row changes nothing and raises no error.
      /// </summary>
      private void SetManifestTaskLastRun(string liveHelpKey, string guid)
      {
         if (!ThrowOnKeyNotActivatedOrInvalid(liveHelpKey))
         {
            throw new LiveHelpServerException(S.Get(17, "Key is invalid or expired."));
         }

         int projectSetupID = AcquireProjectSetupID(liveHelpKey);
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();

            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = "UPDATE ManifestTasks SET LastRunDate = @LastRunDate WHERE ProjectSetupID = @ProjectSetupID AND Guid = @Guid";
               dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);
               dbw.AddWithValue(dbCommand, "@Guid", guid);
               dbw.AddWithValue(dbCommand, "@LastRunDate", DateTime.Now);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Replaces the project's user list. It deletes every ProjectUsers row of the project, then
      /// inserts one row per child node. Missing flags default to false and a missing address is
      /// stored as an empty string. An empty projectUsers node leaves the project with no users.
      /// </summary>
      private void SetProjectUsers(int projectSetupID, XmlNode projectUsers)
      {
         // Delete existing
         Dictionary<string, object> whereClause = new Dictionary<string, object>();
         whereClause.Add("ProjectSetupID", projectSetupID);
         SqlHelpers.SqlDelete(ConnectionString, "ProjectUsers", null, "ProjectSetupID = @ProjectSetupID", whereClause);

         // Add users
         foreach (XmlNode projectUser in projectUsers.ChildNodes)
         {
            string emailAddress = XmlNodeWrapper.GetAttributeString(projectUser, "EmailAddress", string.Empty);
            bool notifySearchNoResultsEnabled = XmlNodeWrapper.GetAttributeBool(projectUser, "NotifySearchNoResultsEnabled", false);
            bool notifyTopicRatedEnabled = XmlNodeWrapper.GetAttributeBool(projectUser, "NotifyTopicRatedEnabled", false);
            bool notifyCommentSubmittedEnabled = XmlNodeWrapper.GetAttributeBool(projectUser, "NotifyCommentSubmittedEnabled", false);
            bool notifyCommentStatusChangedEnabled = XmlNodeWrapper.GetAttributeBool(projectUser, "NotifyCommentStatusChangedEnabled", false);
            bool notifyCshCallEnabled = XmlNodeWrapper.GetAttributeBool(projectUser, "NotifyCshCallEnabled", false);
            bool notifyManifest = XmlNodeWrapper.GetAttributeBool(projectUser, "NotifyManifest", false);

            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("ProjectSetupID", projectSetupID);
            map.Add("EmailAddress", emailAddress);
            map.Add("NotifySearchNoResultsEnabled", notifySearchNoResultsEnabled);
            map.Add("NotifyTopicRatedEnabled", notifyTopicRatedEnabled);
            map.Add("NotifyCommentSubmittedEnabled", notifyCommentSubmittedEnabled);
            map.Add("NotifyCommentStatusChangedEnabled", notifyCommentStatusChangedEnabled);
            map.Add("NotifyCshCallEnabled", notifyCshCallEnabled);
            map.Add("NotifyManifest", notifyManifest);

            SqlHelpers.SqlInsert(ConnectionString, "ProjectUsers", map);
         }
      }

      #region Data Migration Web Methods
      /// <summary>
      /// Returns every Topic row, unfiltered, each as a map from column name to value.
      /// </summary>
      public List<Dictionary<string, object>> GetTopics()
      {
         List<Dictionary<string, object>> list = SqlHelpers.SqlSelect(ConnectionString, "Topic", "*", null, null);
         return list;
      }

      public List<Dictionary<string, object>> GetComments()
      {
         List<Dictionary<string, object>> list = SqlHelpers.SqlSelect(ConnectionString, "Comment", "*", null, null);
         return list;
      }

      public List<Dictionary<string, object>> GetProjectUsers()
      {
         List<Dictionary<string, object>> list = SqlHelpers.SqlSelect(ConnectionString, "ProjectUsers", "*", null, null);
         return list;
      }

      /// <summary>
      /// Returns an empty string instead of a key when the feedback-server flag field is set.
      /// Otherwise the key comes from LiveHelpKeyGenerator.
      /// </summary>
      public string GenerateLiveHelpKey()
      {
         if (mIsTorbeTraFeedbackServer)
         {
            return string.Empty;
         }

         return LiveHelpKeyGenerator.GenerateKey();
      }

      /// <summary>
      /// The column list depends on GetVersion. At version 4 and above HelpSystemName is included;
      /// below 4 each row has only ID and LiveHelpKey, so callers must allow HelpSystemName to be
      /// absent.
      /// </summary>
      public List<Dictionary<string, object>> GetProjectSetup()
      {
         List<Dictionary<string, object>> list = null;
         int version = GetVersion();
         if (version >= 4)
         {
            list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "ID, LiveHelpKey, HelpSystemName", null, null);
         }
         else
         {
            list = SqlHelpers.SqlSelect(ConnectionString, "ProjectSetup", "ID, LiveHelpKey", null, null);
         }

         return list;
      }
      #endregion

       /// <summary>
       /// Removes a topic, together with its browser and operating system stats, comments, ratings
       /// and views, found by key and path. If the topic has a Pulse feed page, that page is
       /// deleted too.
       /// </summary>
       public void DeleteTopic(string liveHelpKey, string topicPath)
      {
         // Both ids are read before any deletion so that they come from intact data.
         string topicTitle = null;
         int topicID = GetTopicID(liveHelpKey, topicPath, out topicTitle);
         Guid pulseStreamID = GetPulseStreamID(liveHelpKey, topicID);

         // Rows keyed by TopicID go before the Topic row itself. Each helper opens its own
         // connection, so every step takes effect on its own and an exception partway leaves the
         // earlier deletes in place.
         DeleteBrowserStats(topicID);
         DeleteComments(topicID);
         DeleteOperatingSystemStats(topicID);
         DeleteRating(topicID);
         DeleteTopicView(topicID);
         DeleteTopic(topicID);

         // Guid.Empty means the topic has no pulse stream, so the page lookup is skipped. A page
         // is deleted only when the feed maps to a non-empty page ID.
         if (pulseStreamID != Guid.Empty)
         {
            Guid pageID = PulseDatabaseController.Shared.GetPageIDForFeed(pulseStreamID);
            if (pageID != Guid.Empty)
            {
               PulseDatabaseController.Shared.DeletePage(pageID);
            }
         }
      }

      /// <summary>
      /// Deletes only the Topic row, by its primary key. The rows that depend on it are removed by
      /// the helpers DeleteTopic calls first.
      /// </summary>
      private void DeleteTopic(int topicID)
      {
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"DELETE FROM Topic WHERE ID = @ID";
               dbCommand.CommandType = CommandType.Text;

               dbw.AddWithValue(dbCommand, "@ID", topicID);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Deletes the topic's BrowserStats rows. A topic with none affects zero rows and raises no
      /// error; the same holds for the sibling helpers below.
      /// </summary>
      private void DeleteBrowserStats(int topicID)
      {
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"DELETE FROM BrowserStats WHERE TopicID = @ID";
               dbCommand.CommandType = CommandType.Text;

               dbw.AddWithValue(dbCommand, "@ID", topicID);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Deletes every Comment row recorded against the topic.
      /// </summary>
      private void DeleteComments(int topicID)
      {
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"DELETE FROM Comment WHERE TopicID = @ID";
               dbCommand.CommandType = CommandType.Text;

               dbw.AddWithValue(dbCommand, "@ID", topicID);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Deletes the topic's OperatingSystemStats rows.
      /// </summary>
      private void DeleteOperatingSystemStats(int topicID)
      {
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"DELETE FROM OperatingSystemStats WHERE TopicID = @ID";
               dbCommand.CommandType = CommandType.Text;

               dbw.AddWithValue(dbCommand, "@ID", topicID);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Deletes the topic's Rating rows.
      /// </summary>
      private void DeleteRating(int topicID)
      {
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"DELETE FROM Rating WHERE TopicID = @ID";
               dbCommand.CommandType = CommandType.Text;

               dbw.AddWithValue(dbCommand, "@ID", topicID);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Deletes the topic's TopicView rows.
      /// </summary>
      private void DeleteTopicView(int topicID)
      {
         using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
         {
            dbw.Connect();
            using (DbCommand dbCommand = dbw.CreateCommand())
            {
               dbCommand.CommandText = @"DELETE FROM TopicView WHERE TopicID = @ID";
               dbCommand.CommandType = CommandType.Text;

               dbw.AddWithValue(dbCommand, "@ID", topicID);

               dbCommand.ExecuteNonQuery();
            }
         }
      }

      /// <summary>
      /// Returns the Topic ID for the key and path, inserting a row when none exists. When a row
      /// exists and the caller gives a non-null title different from the stored one, the title is
      /// updated. Example: a path stored as "Intro" and called with "Introduction" triggers the
      /// update; called with null, the title stays.
      /// </summary>
      private int AcquireTopicID(string liveHelpKey, string topicPath, string topicTitle)
      {
         string currentTopicTitle = null;
         int id = GetTopicID(liveHelpKey, topicPath, out currentTopicTitle);
         // 0 from GetTopicID means no Topic row exists for this key and path.
         if (id == 0)
         {
            // This call can itself create the project row for a key that is new.
            int projectSetupID = AcquireProjectSetupID(liveHelpKey);
            using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
               dbw.Connect();

               using (DbCommand dbCommand = dbw.CreateCommand())
               {
                  dbCommand.CommandText = @"
INSERT INTO Topic
                      (ProjectSetupID, TopicPath, TopicTitle)
VALUES     (@ProjectSetupID, @TopicPath, @TopicTitle)
";

                  dbw.AddWithValue(dbCommand, "@ProjectSetupID", projectSetupID);
                  dbw.AddWithValue(dbCommand, "@TopicPath", topicPath);
                  dbw.AddWithValue(dbCommand, "@TopicTitle", topicTitle);

                  dbCommand.ExecuteNonQuery();
               }
               using (DbCommand dbCommand = dbw.CreateCommand())
               {
                  // SELECT @@IDENTITY has to run on the same open connection as the INSERT,
                  // because it reports the last identity value made in that session, which here is
                  // the new Topic ID. SQL Server returns it as a decimal, hence the 0.0M default
                  // and the int cast.
                  dbCommand.CommandText = "SELECT @@IDENTITY";
                  id = (int)SqlHelpers.GetSafeDBValue(dbCommand.ExecuteScalar(), 0.0M);
               }
            }
         }
         else if (topicTitle != null && topicTitle != currentTopicTitle)
         {
            using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
               dbw.Connect();

               using (DbCommand dbCommand = dbw.CreateCommand())
               {
                  // The join to ProjectSetup limits the update to a topic that belongs to this
                  // key's project.
                  string sql = @"
UPDATE    Topic
SET              TopicTitle = @TopicTitle
FROM         Topic INNER JOIN
                      ProjectSetup ON Topic.ProjectSetupID = ProjectSetup.ID
WHERE     (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND (Topic.ID = @ID)
";
                  dbw.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);
                  dbw.AddWithValue(dbCommand, "@ID", id);
                  dbw.AddWithValue(dbCommand, "@TopicTitle", (topicTitle == null ? DBNull.Value : (object)topicTitle));

                  dbCommand.CommandText = sql;
                  dbCommand.ExecuteNonQuery();
               }
            }
         }

         return id;
      }

      private int AcquireProjectSetupID(string liveHelpKey)
      {
         int id = GetProjectSetupID(liveHelpKey);
         if (id == 0)
         {
            using (DatabaseWrapper dbw = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
               dbw.Connect();

               using (DbCommand dbCommand = dbw.CreateCommand())
               {
                  dbCommand.CommandText = @"
INSERT INTO ProjectSetup
                      (LiveHelpKey)
VALUES     (@LiveHelpKey)
";
                  dbw.AddWithValue(dbCommand, "@LiveHelpKey", liveHelpKey);

                  dbCommand.ExecuteNonQuery();
               }

               using (DbCommand dbCommand = dbw.CreateCommand())
               {
                  dbCommand.CommandText = "SELECT @@IDENTITY";
                  id = (int)SqlHelpers.GetSafeDBValue(dbCommand.ExecuteScalar(), 0.0M);
               }

               // These run only for a newly created project. They get the new ID and the
               // still-open connection, so the project starts with notification and manifest rows.
               InsertEmailNotifications(dbw, id);
               InsertDefaultManifest(dbw.Connection, id);
            }
         }

         return id;
      }

      /// <summary>
      /// Returns the SearchQuery ID for a query and language, inserting the row when it is new. A
      /// new query is also split into words. Each word gets a SearchTerm row and its stem a
      /// SearchStem row, and a SearchParsedQuery row links the query, term and stem IDs. A query
      /// that already exists is not parsed again.
      /// </summary>
      private int AcquireQueryID(string query, string language)
      {
         int queryId = GetQueryID(query, language);
         if (queryId == 0)
         {
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("Query", query);
            map.Add("Language", language);
            // The value SqlInsert returns is taken as the new row's ID and used in the
            // SearchParsedQuery rows below.
            queryId = SqlHelpers.SqlInsert(ConnectionString, "SearchQuery", map);

            // Parse the query
            try
            {
               Parser parser = Parser.Create(query);
               parser.Parse();
               foreach (Node node in parser.WordList)
               {
                  string term = node.Token.Text;
                  int termId = AcquireTermID(term);

                  // A Stemmer is made for each word. Different words with the same stem share one
                  // SearchStem row through AcquireStemID.
                  Stemmer porter = new Stemmer();
                  string stem = porter.stemTerm(term);
                  int stemId = AcquireStemID(stem);

                  map = new Dictionary<string, object>();
                  map.Add("SearchQueryID", queryId);
                  map.Add("SearchTermID", termId);
                  map.Add("SearchStemID", stemId);

                  SqlHelpers.SqlInsert(ConnectionString, "SearchParsedQuery", map);
               }
            }
            catch
            {
            }
         }
         return queryId;
      }

      /// <summary>
      /// Get-or-create: a 0 from GetTermID means there is no SearchTerm row yet, so one is inserted
      /// and its ID returned.
      /// </summary>
      private int AcquireTermID(string term)
      {
         int termId = GetTermID(term);
         if (termId == 0)
         {
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("Term", term);
            termId = SqlHelpers.SqlInsert(ConnectionString, "SearchTerm", map);
         }

         return termId;
      }

      /// <summary>
      /// Same get-or-create pattern as AcquireTermID, on the SearchStem table.
      /// </summary>
      private int AcquireStemID(string stem)
      {
         int stemId = GetStemID(stem);
         if (stemId == 0)
         {
            Dictionary<string, object> map = new Dictionary<string, object>();
            map.Add("Stem", stem);
            stemId = SqlHelpers.SqlInsert(ConnectionString, "SearchStem", map);
         }

         return stemId;
      }

      private int GetQueryID(string query, string language)
      {
         Dictionary<string, object> whereClauseMap = new Dictionary<string, object>();
         whereClauseMap.Add("Query", query);
         string whereClause = null;
         if (language == null)
         {
            whereClause = "Query = @Query AND Language IS NULL";
         }
         else
         {
            whereClause = "Query = @Query AND Language = @Language";
            whereClauseMap.Add("Language", language);
         }

         return GetID("SearchQuery", whereClause, whereClauseMap);
      }

      private int GetTermID(string term)
      {
         return GetID("SearchTerm", "Term", term);
      }

      private int GetStemID(string stem)
      {
         return GetID("SearchStem", "Stem", stem);
      }

      /// <summary>
      /// Returns the ID of the first matching row, or 0 when none matches. The Acquire methods
      /// treat 0 as "absent", so a real row with ID 0 would be taken as missing.
      /// </summary>
      private int GetID(string tableName, string whereClause, Dictionary<string, object> whereMap)
      {
         int id = 0;
         List<Dictionary<string, object>> list = SqlHelpers.SqlSelect(ConnectionString, tableName, "ID", whereClause, whereMap);
         if (list.Count > 0)
         {
            id = SqlHelpers.GetValueInt(list[0], "ID", 0);
         }

         return id;
      }

      private int GetID(string tableName, string uniqueColumn, object uniqueColumnValue)
      {
         Dictionary<string, object> whereMap = new Dictionary<string, object>();
         whereMap.Add(uniqueColumn, uniqueColumnValue);
         return GetID(tableName, string.Format("{0} = @{0}", uniqueColumn), whereMap);
      }

      private bool DoesUserExist(string emailAddress)
      {
         GetGuid(emailAddress);
         return true;
      }
   }
}
