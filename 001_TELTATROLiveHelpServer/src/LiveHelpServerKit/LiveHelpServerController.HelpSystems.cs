/*
 * Reads and writes help-system settings in the ProjectSetup, ProjectEmailSetup, ManifestSetup,
 * ManifestTasks and Admin tables, with most instance methods opening their own DatabaseWrapper
 * from the controller's mServer, mDatabase, mUsername and mPassword fields. Creating a help system
 * in UpdateHelpSystems inserts its ProjectSetup row and reads the new identity. It then seeds
 * per-project email templates through InsertEmailNotifications and report settings through
 * InsertDefaultManifest. GetEmailNotifications also seeds the templates lazily when a key has
 * none. GenerateManifests walks keys that have manifest tasks, builds an HTML report per due task
 * from the ManifestSetup flags via GenerateManifest, mails it to the project's addresses and
 * records the run, collecting failures per key instead of stopping. A separate static helper turns
 * a user-agent string plus ASP.NET browser capabilities into display names for the operating
 * system and browser.
 */
using System;
using System.Xml;
using System.Data;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Web.UI.WebControls;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.SqlKit;
using TELTATRO.XmlKit;
using TELTATRO.WebServiceKit;
using TELTATRO.IndexingKit;
using TELTATRO.IndexingQueryKit;
using TELTATRO.LicensingKit;
using TELTATRO.LicensingKeyKit;
using TELTATRO.LiveHelpKeyKit;
using TELTATRO.LiveHelpCommonKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.TaskSchedulerKit;
using TELTATRO.LiveHelpKeyGeneratorKit;

namespace TELTATRO.LiveHelpServerKit
{
    public partial class LiveHelpServerController : Controller
    {
        #region User Agent Parsing
        /// <summary>
        /// Starts from the values HttpBrowserCapabilities reports and then overrides them from raw
        /// user-agent substrings. Later checks win, so the final platform keyword checks replace
        /// any Windows mapping made before them. userAgent must not be null, because Regex.Match
        /// and Contains throw on null.
        /// </summary>
        public static void GetOSAndBrowserInfo(HttpBrowserCapabilities browser, string userAgent,
            out string operatingSystem, out string browserName, out string browserVersion)
        {
            browserName = browser.Browser;
            browserVersion = browser.Version;

            Match match;
            // The version group captures all four dot-separated parts after the slash: a token
            // ending in /27.0.1453.116 yields 27.0.1453.116. The major and minor groups are
            // captured but not read here.
            match = Regex.Match(userAgent, @"Chrome/(?'version'(?'major'\d+)\.(?'minor'\d+\.\d+).\d+)");
            if (match.Success)
            {
                browserName = "Chrome";
                browserVersion = match.Groups["version"].Value;
            }
            else if (browserName == "AppleMAC-Safari")
            {
                // Only this exact Browser value is renamed, and the version taken from the
                // capabilities object is kept.
                browserName = "Safari";
            }

            // Platform is the fallback whenever none of the patterns below match.
            operatingSystem = browser.Platform;

            // Only four NT version pairs are mapped. NT 6.1 parses to major 6 and minor 1 and
            // picks the third name, while NT 6.3 or 10.0 leaves the Platform value in place.
            match = Regex.Match(userAgent, @"Windows NT (?'major'\d+)\.(?'minor'\d+)");
            if (match.Success)
            {
                int major = Int32.Parse(match.Groups["major"].Value);
                int minor = Int32.Parse(match.Groups["minor"].Value);
                if (major == 5 && minor == 1) operatingSystem = "Windows XP";
                else if (major == 6 && minor == 0) operatingSystem = "Windows Vista";
                else if (major == 6 && minor == 1) operatingSystem = "Windows 7";
                else if (major == 6 && minor == 2) operatingSystem = "Windows 8";
            }

            // These checks are case-sensitive and run last, and the first match in this order
            // wins. A user agent containing Macintosh therefore never reaches the two checks after
            // it.
            if (userAgent.Contains("Macintosh"))
                operatingSystem = "Macintosh";
            else if (userAgent.Contains("iPhone"))
                operatingSystem = "iPhone";
            else if (userAgent.Contains("iPad"))
                operatingSystem = "iPad";
        }
        #endregion

        #region Email Notifications
        /// <summary>
        /// Seeds default templates for a project: three ProjectEmailSetup rows for the per-project
        /// notifications, plus the Admin registration template, which is written only where it is
        /// still null. Calling this twice for the same projectSetupID issues the three INSERTs
        /// again, since nothing checks for existing rows first.
        /// </summary>
        public static void InsertEmailNotifications(DatabaseWrapper wrapper, int projectSetupID)
        {
            InsertEmailNotification(wrapper, projectSetupID, EmailNotification.SameHelpSystem,
                EmailNotifications.smSameHelpSystemNotification, EmailNotifications.smSameHelpSystemSubject,
                EmailNotifications.smSameHelpSystemNotificationOptions);

            InsertEmailNotification(wrapper, projectSetupID, EmailNotification.CommentReply,
                EmailNotifications.smCommentReplyNotification, EmailNotifications.smCommentReplySubject,
                EmailNotifications.smCommentReplyNotificationOptions);

            InsertEmailNotification(wrapper, projectSetupID, EmailNotification.CommentAddedToTopic,
                EmailNotifications.smCommentAddedToTopicNotification, EmailNotifications.smCommentAddedToTopicSubject,
                EmailNotifications.smCommentAddedToTopicNotificationOptions);

            InsertEmailNotification(wrapper, projectSetupID, EmailNotification.Registration,
                EmailNotifications.smRegistrationEmail, EmailNotifications.smRegistrationEmailSubject,
                EmailNotifications.smRegistrationEmailOptions);
        }

        /// <summary>
        /// Registration goes to the global Admin table and ignores projectSetupID. Every other
        /// notification becomes one ProjectEmailSetup row keyed by the project id and the enum's
        /// integer value.
        /// </summary>
        protected static void InsertEmailNotification(DatabaseWrapper wrapper, int projectSetupID, EmailNotification notification,
            string emailText, string emailSubject, string options)
        {
            using (DbCommand command = wrapper.CreateCommand())
            {
                if (notification == EmailNotification.Registration)
                {
                    // The IS NULL filter makes this a one-time default. Admin rows whose EmailText
                    // already holds text, such as an edited template, are left untouched, so
                    // running this for every new project does not overwrite them.
                    command.CommandText = "UPDATE Admin SET EmailText = @Body, EmailSubject = @Subject, EmailOptions = @Options WHERE EmailText IS NULL";
                    wrapper.AddWithValue(command, "@Body", emailText);
                    wrapper.AddWithValue(command, "@Subject", emailSubject);
                    wrapper.AddWithValue(command, "@Options", options);
                    command.ExecuteNonQuery();
                }
                else
                {
                    command.CommandText =
                        "INSERT INTO ProjectEmailSetup (ProjectSetupID, NotificationID, EmailText, EmailSubject, Options) VALUES (@ProjectSetupID, @NotificationID, @EmailText, @EmailSubject, @Options)";
                    wrapper.AddWithValue(command, "@ProjectSetupID", projectSetupID);
                    // Stored as the enum's integer; GetEmailNotifications casts it back to
                    // EmailNotification when it builds the descriptions.
                    wrapper.AddWithValue(command, "@NotificationID", (int)notification);
                    wrapper.AddWithValue(command, "@EmailText", emailText);
                    wrapper.AddWithValue(command, "@EmailSubject", emailSubject);
                    wrapper.AddWithValue(command, "@Options", options);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The Registration branch never reads projectSetupID, so the -1 passed here never reaches
        /// any SQL.
        /// </summary>
        public static void InsertRegistrationEmail(DatabaseWrapper wrapper)
        {
            InsertEmailNotification(wrapper, -1, EmailNotification.Registration, EmailNotifications.smRegistrationEmail,
                EmailNotifications.smRegistrationEmailSubject, EmailNotifications.smRegistrationEmailOptions);
        }

        /// <summary>
        /// Returns an empty dictionary when no row matches; otherwise it holds the keys EmailText
        /// and EmailSubject, with NULL columns read as empty strings. Indexing the result without
        /// checking throws KeyNotFoundException when nothing matched.
        /// </summary>
        protected Dictionary<string, string> GetEmailNotification(string liveHelpKey, EmailNotification notification)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    string sql = string.Empty;
                    if (notification == EmailNotification.Registration)
                    {
                        // The registration email is not set up per project
                        sql = @"SELECT EmailText, EmailSubject FROM Admin";
                    }
                    else
                    {
                        // The join resolves the key to its ProjectSetup.ID, so an unknown key or
                        // notification id simply yields no row.
                        sql = @"
SELECT ProjectEmailSetup.EmailText, ProjectEmailSetup.EmailSubject
FROM ProjectEmailSetup 
INNER JOIN ProjectSetup ON ProjectEmailSetup.ProjectSetupID = ProjectSetup.ID 
WHERE (ProjectSetup.LiveHelpKey = @LiveHelpKey) AND (ProjectEmailSetup.NotificationID = @NotificationID)
";
                        wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);                        
                        wrapper.AddWithValue(command, "@NotificationID", (int)notification);
                    }
                    command.CommandText = sql;

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read. For the Admin query that is whichever row
                        // the database returns first, since the query has no ORDER BY.
                        if (reader.Read())
                        {
                            string emailText = SqlHelpers.GetSafeDBValue(reader["EmailText"], string.Empty);
                            string emailSubject = SqlHelpers.GetSafeDBValue(reader["EmailSubject"], string.Empty);

                            dict.Add("EmailText", emailText);
                            dict.Add("EmailSubject", emailSubject);
                        }
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// id is compared with the Registration enum's integer value to choose the table. In the
        /// Admin branch liveHelpKey is not used, and the UPDATE has no WHERE, so it rewrites every
        /// Admin row.
        /// </summary>
        protected void UpdateEmailNotification(string liveHelpKey, int id, string subject, string body)
        {
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    string sql = string.Empty;
                    if (id == (int)EmailNotification.Registration)
                    {
                        sql = "UPDATE Admin SET EmailSubject = @EmailSubject, EmailText = @EmailText";
                    }
                    else
                    {
                        sql =
                            "UPDATE ProjectEmailSetup SET EmailSubject = @EmailSubject, EmailText = @EmailText WHERE ProjectSetupID = @ProjectSetupID AND NotificationID = @NotificationID";

                        // The project id is resolved from the key in a separate call because
                        // ProjectEmailSetup stores only ProjectSetupID, whereas the read methods
                        // join on the key instead.
                        int projectSetupID = GetProjectSetupID(liveHelpKey);
                        wrapper.AddWithValue(command, "@ProjectSetupID", projectSetupID);
                        wrapper.AddWithValue(command, "@NotificationID", id);
                    }
                    // Adding parameters after choosing the SQL text is fine, because they are
                    // bound only when ExecuteNonQuery runs.
                    wrapper.AddWithValue(command, "@EmailSubject", subject);
                    wrapper.AddWithValue(command, "@EmailText", body);
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds a &lt;Notifications&gt; element with one Notification child per stored template.
        /// Each child carries id, Subject, Body and Description attributes, with the stored options
        /// XML as its child content. A key with no ProjectEmailSetup rows gets the defaults
        /// inserted and the method then re-runs itself, so the first call for a new project both
        /// seeds and returns the templates.
        /// </summary>
        protected XmlNode GetEmailNotifications(string liveHelpKey)
        {
            XmlDocument doc = new XmlDocument();
            doc.InnerXml = "<Notifications />";

            // Set inside the reader block but acted on only after that block ends. This way the
            // seeding commands run on the same connection after the reader is closed.
            bool insertedDefaults = false;

            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand command = db.CreateCommand())
                {
                    string sql = @"
SELECT ProjectEmailSetup.NotificationID, ProjectEmailSetup.EmailText, ProjectEmailSetup.EmailSubject, ProjectEmailSetup.Options
FROM ProjectEmailSetup 
INNER JOIN ProjectSetup ON ProjectEmailSetup.ProjectSetupID = ProjectSetup.ID 
WHERE (ProjectSetup.LiveHelpKey = @LiveHelpKey)
";
                    db.AddWithValue(command, "@LiveHelpKey", liveHelpKey);
                    command.CommandText = sql;

                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // HasRows tells a key with no templates, which gets defaults seeded, apart
                        // from one whose rows are all read below.
                        if (reader.HasRows)
                        {
                            while (reader.Read())
                            {
                                // -1 stands for a NULL NotificationID, and such rows are skipped
                                // instead of becoming nodes.
                                int notificationID = SqlHelpers.GetSafeDBValue(reader["NotificationID"], -1);
                                string emailText = SqlHelpers.GetSafeDBValue(reader["EmailText"], string.Empty);
                                string emailSubject = SqlHelpers.GetSafeDBValue(reader["EmailSubject"], string.Empty);
                                // A NULL Options column becomes an empty <Items /> element, so
                                // every node ends up with the same child shape.
                                string options = SqlHelpers.GetSafeDBValue(reader["Options"], "<Items />");

                                if (notificationID != -1)
                                {
                                    XmlNode node = doc.DocumentElement.AddChild("Notification");
                                    node.SetAttribute("id", notificationID);
                                    node.SetAttribute("Subject", emailSubject);
                                    node.SetAttribute("Body", emailText);
                                    node.SetAttribute("Description", EmailNotifications.GetNotificationDescription((EmailNotification)notificationID));
                                    // += serialises the node's current inner XML, appends options
                                    // and reparses the result. options must therefore be a
                                    // well-formed XML fragment, or the assignment throws
                                    // XmlException.
                                    node.InnerXml += options;
                                }
                            }
                        }
                        else
                        {
                            insertedDefaults = true;
                        }
                    }

                    if (insertedDefaults)
                    {
                        // AcquireProjectSetupID supplies the id the defaults are linked to.
                        // InsertEmailNotifications then adds the three project rows and fills
                        // Admin's registration text if it is still null.
                        int projectSetupID = AcquireProjectSetupID(liveHelpKey);
                        InsertEmailNotifications(db, projectSetupID);
                        // The recursive call opens a fresh connection and, now that rows exist,
                        // takes the HasRows path. This return skips everything below, so the
                        // registration node comes from that inner call, not this one.
                        return GetEmailNotifications(liveHelpKey);
                    }
                }
                    
                // Outside the mode flagged by GlobalVariables.IsTorbeTraMode, the global
                // registration template is appended as an extra Notification; one node is added
                // per Admin row.
                if (!GlobalVariables.IsTorbeTraMode)
                {
                    // Add registration email
                    using (DbCommand command2 = db.CreateCommand())
                    {
                        command2.CommandText = "Select EmailText, EmailSubject, EmailOptions FROM Admin";
                        using (IDataReader reader2 = command2.ExecuteReader())
                        {
                            while (reader2.Read())
                            {
                                string emailText = SqlHelpers.GetSafeDBValue(reader2["EmailText"], string.Empty);
                                string emailSubject = SqlHelpers.GetSafeDBValue(reader2["EmailSubject"], string.Empty);
                                string options = SqlHelpers.GetSafeDBValue(reader2["EmailOptions"], "<Items />");

                                XmlNode node = doc.DocumentElement.AddChild("Notification");
                                // The Registration id is written explicitly because the Admin
                                // query returns no NotificationID column.
                                node.SetAttribute("id", (int)EmailNotification.Registration);
                                node.SetAttribute("Subject", emailSubject);
                                node.SetAttribute("Body", emailText);
                                node.SetAttribute("Description", EmailNotifications.GetNotificationDescription(EmailNotification.Registration));
                                node.InnerXml += options;
                            }
                        }
                    }
                }
            }

            return doc.DocumentElement;
        }
        #endregion

        #region Help System / Project Setup
        /// <summary>
        /// Creates the single ManifestSetup row for a project with every report section enabled and
        /// each top-N list set to 10. GenerateManifest reads attributes with these same names,
        /// falling back to 10 for missing counts.
        /// </summary>
        public static void InsertDefaultManifest(DbConnection connection, int projectSetupID)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add("ProjectSetupID", projectSetupID);
            values.Add("TopicViewShowTotal", true);
            values.Add("TopicViewShowTop", true);
            values.Add("TopicViewShowTopCount", 10);
            values.Add("NonResultSearchesShowTotal", true);
            values.Add("NonResultSearchesShowTop", true);
            values.Add("NonResultSearchesTopCount", 10);
            values.Add("SearchResultsShowTop", true);
            values.Add("SearchResultsTopCount", 10);
            values.Add("CommentsShowTotal", true);
            values.Add("CommentsShowAccepted", true);
            values.Add("CommentsShowHidden", true);
            values.Add("CommentsShowPending", true);
            values.Add("CSHCallsShowTop", true);
            values.Add("CSHCallsTopCount", 10);
            values.Add("BrowserStatsShowTop", true);
            values.Add("BrowserStatsTopCount", 10);
            values.Add("OperatingSystemsStatsShowTop", true);
            values.Add("OperatingSystemsStatsTopCount", 10);
            values.Add("ActiveUsersShowTotal", true);
            SqlHelpers.SqlInsert(connection, "ManifestSetup", values);
        }

        /// <summary>
        /// Keys the result by LiveHelpKey. Dictionary.Add throws ArgumentException if two rows
        /// share a key, including two NULL keys, since both read as empty strings.
        /// </summary>
        public Dictionary<string, FeedbackHelpSystem> GetHelpSystems()
        {
            Dictionary<string, FeedbackHelpSystem> helpSystems = new Dictionary<string, FeedbackHelpSystem>();
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    command.CommandText = "SELECT ID, LiveHelpKey, HelpSystemName, PulseFeedID FROM ProjectSetup";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FeedbackHelpSystem system = new FeedbackHelpSystem();
                            system.LiveHelpID = SqlHelpers.GetSafeDBValue(reader["ID"], -1);
                            system.LiveHelpKey = SqlHelpers.GetSafeDBValue(reader["LiveHelpKey"], string.Empty);
                            system.HelpSystemName = SqlHelpers.GetSafeDBValue(reader["HelpSystemName"], string.Empty);
                            // The explicit Guid? type argument is needed because a null default
                            // alone gives the compiler nothing to infer the type from. A NULL
                            // column stays null.
                            system.PulseFeedID = SqlHelpers.GetSafeDBValue<Guid?>(reader["PulseFeedID"], null);
                            helpSystems.Add(system.LiveHelpKey, system);
                        }
                    }
                }
            }
            return helpSystems;
        }

        /// <summary>
        /// Returns null when no ProjectSetup row has this key. LiveHelpKey is set from the argument
        /// instead of being read back from the row.
        /// </summary>
        public FeedbackHelpSystem GetHelpSystem(string liveHelpKey)
        {
            FeedbackHelpSystem system = null;
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    command.CommandText = "SELECT ID, HelpSystemName, PulseFeedID FROM ProjectSetup where LiveHelpKey = @LiveHelpKey";
                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            system = new FeedbackHelpSystem();
                            system.LiveHelpID = SqlHelpers.GetSafeDBValue(reader["ID"], -1);
                            system.LiveHelpKey = liveHelpKey;
                            system.HelpSystemName = SqlHelpers.GetSafeDBValue(reader["HelpSystemName"], string.Empty);
                            system.PulseFeedID = SqlHelpers.GetSafeDBValue<Guid?>(reader["PulseFeedID"], null);
                        }
                    }
                }
            }
            return system;
        }

        /// <summary>
        /// This also handles key generation
        /// </summary>
        public void UpdateHelpSystems(List<FeedbackHelpSystem> helpSystems)
        {
            // Synchronises ProjectSetup with the given list: existing keys get their name updated,
            // unknown or null keys are inserted, and any stored key absent from the list is
            // deleted at the end. existingKeys is a snapshot taken before any write, through
            // GetHelpSystems' own connection. A null list skips the loop and leaves newKeys empty,
            // so every existing help system is deleted.
            StringList existingKeys = new StringList(GetHelpSystems().Keys);
            StringList newKeys = new StringList();

            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    
                    // Update key / names
                    if (helpSystems != null)
                    {
                        foreach (FeedbackHelpSystem helpSystem in helpSystems)
                        {
                            // Get a key and add a new help system
                            bool insert = false;

                            // Membership in the snapshot picks UPDATE or INSERT. A non-null key
                            // not in the snapshot is inserted as given. Only a null key gets a
                            // generated one, which is written back onto the caller's object.
                            if (existingKeys.Contains(helpSystem.LiveHelpKey))
                                command.CommandText = "UPDATE ProjectSetup SET HelpSystemName = @HelpSystemName WHERE LiveHelpKey = @LiveHelpKey";
                            else
                            {
                                if (helpSystem.LiveHelpKey == null)
                                    helpSystem.LiveHelpKey = GenerateLiveHelpKey();

                                command.CommandText = "INSERT INTO ProjectSetup (LiveHelpKey, HelpSystemName) VALUES (@LiveHelpKey, @HelpSystemName)";
                                insert = true;
                            }

                            wrapper.AddWithValue(command, "@LiveHelpKey", helpSystem.LiveHelpKey);
                            wrapper.AddWithValue(command, "@HelpSystemName", helpSystem.HelpSystemName);
                            command.ExecuteNonQuery();
                            // The same command object is reused for every item, so clearing here
                            // stops the next AddWithValue calls from adding a second set of
                            // parameters with the same names.
                            command.Parameters.Clear();

                            // In certain scenarios, a key might get deleted with the intention of reinserting it by moving it up the list
                            // so build a list of the existing ones left over
                            newKeys.Add(helpSystem.LiveHelpKey);

                            /////////////////////////
                            // Add new help systems
                            /////////////////////////
                            if (insert)
                            {
                                int lastId = 0;

                                using (DbCommand identityCommand = wrapper.CreateCommand())
                                {
                                    // Read immediately after the INSERT on the same connection,
                                    // before the email and manifest inserts for this item run.
                                    identityCommand.CommandText = "SELECT @@IDENTITY";
                                    // SQL Server returns @@IDENTITY as numeric, which arrives as
                                    // decimal; hence the 0m default and the cast to int. A NULL
                                    // result gives id 0.
                                    lastId = (int)SqlHelpers.GetSafeDBValue(identityCommand.ExecuteScalar(), 0m);
                                }

                                // Insert email notifications
                                InsertEmailNotifications(wrapper, lastId);

                                // Insert manifest stuff
                                InsertDefaultManifest(wrapper.Connection, lastId);
                            }
                        }
                    }
                }
            }

            // Delete removed ones
            foreach (string existingKey in existingKeys)
            {
                // Runs after the write connection has been disposed. Each missing key is re-read
                // through GetHelpSystem and removed with DeleteHelpSystem, and keys whose row no
                // longer exists are skipped.
                if (!newKeys.Contains(existingKey))
                {
                    FeedbackHelpSystem helpSystem = GetHelpSystem(existingKey);
                    if (helpSystem != null)
                        DeleteHelpSystem(helpSystem);
                }
            }
        }

        /// <summary>
        /// The explicit UniqueIdentifier type binds the Guid as a SQL uniqueidentifier. A key with
        /// no ProjectSetup row updates nothing and raises no error.
        /// </summary>
        public void UpdateProjectSetupPulseFeed(string liveHelpKey, Guid feedId)
        {
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    command.CommandText = "UPDATE ProjectSetup SET PulseFeedID = @PulseFeedID WHERE LiveHelpKey = @LiveHelpKey";
                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);
                    wrapper.AddWithValue(command, "@PulseFeedID", feedId, SqlDbType.UniqueIdentifier);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Performs the same name update as the UPDATE branch of UpdateHelpSystems but leaves keys,
        /// email templates and manifest rows alone.
        /// </summary>
        public void UpdateHelpSystemName(string liveHelpKey, string name)
        {
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    command.CommandText = "UPDATE ProjectSetup SET HelpSystemName = @HelpSystemName WHERE LiveHelpKey = @LiveHelpKey";
                    command.CommandType = CommandType.Text;
                    wrapper.AddWithValue(command, "@LiveHelpKey", liveHelpKey);
                    wrapper.AddWithValue(command, "@HelpSystemName", name);
                    command.ExecuteNonQuery();
                }
            }
        }
        #endregion

        #region Manifests
        /// <summary>
        /// Returns only the keys that produced errors, each with its own list; an empty dictionary
        /// means every due manifest was built and every send succeeded. Errors are gathered per
        /// key, so one failing project does not stop the others.
        /// </summary>
        public Dictionary<string, List<Exception>> GenerateManifests()
        {
            Dictionary<string, List<Exception>> errors = new Dictionary<string, List<Exception>>();

            StringList liveHelpKeys = GetAllManifestEnabledProjectKeys();
            foreach (string liveHelpKey in liveHelpKeys)
            {
                List<Exception> projectErrors = new List<Exception>();
                try
                {
                    // In the configuration's IsTorbeTraMode, keys that fail the activation check
                    // are skipped silently. continue still runs the finally block, but with no
                    // errors nothing is recorded for the key.
                    if (mConfiguration.IsTorbeTraMode)
                    {
                        if (!IsKeyValid(liveHelpKey))
                            continue;
                    }

                    StringList addressList = GetProjectUsersForManifest(liveHelpKey);
                    // A project with no manifest recipients is skipped before any of its tasks is
                    // examined, and no task run is recorded for it.
                    if (addressList.Count == 0)
                        continue;

                    XmlNode tasks = GetManifestTasks(liveHelpKey);
                    // Enumerating an XmlNode walks its child nodes. Each child of the tasks node
                    // is one task, read through the id and DateFilter* attributes below.
                    foreach (XmlNode task in tasks)
                    {
                        if (IsTaskDue(task))
                        {
                            string taskId = task.GetAttributeString("id");
                            bool dateFilterEnabled = task.GetAttributeBool("DateFilterEnabled");
                            int dateFilterFromDays = task.GetAttributeInt("DateFilterFromDays", -1);
                            // A missing DateFilterType means ManifestDateFilterType.None.
                            // GenerateManifest acts only on Date and Range, so None applies no
                            // filter.
                            ManifestDateFilterType dateFilterType = (ManifestDateFilterType)task.GetAttributeInt("DateFilterType", (int)ManifestDateFilterType.None);

                            DateTime? dateFilterFromTime = task.GetAttributeDateTime("DateFilterFromTime", DateTime.MinValue);
                            // DateTime.MinValue is the fallback for a missing attribute and is
                            // turned into null, so GenerateManifest gets no start time.
                            if (dateFilterFromTime == DateTime.MinValue)
                                dateFilterFromTime = null;

                            XmlDocument manifest = GenerateManifest(liveHelpKey, addressList, dateFilterEnabled, dateFilterType, dateFilterFromTime, dateFilterFromDays);
                            // GenerateManifest returns null only when every section flag is off.
                            // That case is reported as an error, and the task's last run is not
                            // recorded.
                            if (manifest == null)
                                projectErrors.Add(new LiveHelpCommonException("No manifest was generated for this key"));
                            else
                            {
                                foreach (string address in addressList)
                                {
                                    try
                                    {
                                        // The HTML document's OuterXml becomes the message body.
                                        // Each recipient is tried separately, so one failing
                                        // address does not block the rest.
                                        SendEmail(mMailSender, address, "[TorbeTra Pulse] - Project Manifest", manifest.OuterXml);
                                    }
                                    catch(Exception ex)
                                    {
                                        projectErrors.Add(new LiveHelpCommonException(string.Format("Error mailing {0}: {1}", address, ex.Message)));
                                    }
                                }

                                // Recorded after the send loop no matter how many individual sends
                                // failed; those failures appear only in the returned errors.
                                SetManifestTaskLastRun(liveHelpKey, taskId);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any other exception, for example from a task lookup or the database, ends
                    // processing of this key's remaining tasks and is reported under the key.
                    projectErrors.Add(ex);
                }
                finally
                {
                    if(projectErrors.Count > 0)
                        errors.Add(liveHelpKey, projectErrors);
                }
            }

            return errors;
        }

        /// <summary>
        /// Reads the ManifestSetup flags and returns null when every section is off. Otherwise it
        /// builds an XmlDocument rooted at &lt;html&gt; with a styled head and a body header
        /// showing the project name, today's date and any filter range. It then calls the section
        /// builders in a fixed order, each given the body node plus the same start and end.
        /// </summary>
        protected XmlDocument GenerateManifest(string liveHelpKey, StringList addressList, 
            bool dateFilterEnabled, ManifestDateFilterType dateFilterType, DateTime? dateFilterFromTime, int dateFilterFromDays)
        {
            string helpSystemName = GetHelpSystemName(liveHelpKey);

            XmlNode manifestSetup = GetManifestSetup(liveHelpKey);

            bool topicViewShowTotal = manifestSetup.GetAttributeBool("TopicViewShowTotal");
            bool topicViewShowTop = manifestSetup.GetAttributeBool("TopicViewShowTop");
            // Counts fall back to 10, matching the values InsertDefaultManifest stores.
            int topicViewShowTopCount = manifestSetup.GetAttributeInt("TopicViewShowTopCount", 10);

            bool nonResultSearchesShowTotal = manifestSetup.GetAttributeBool("NonResultSearchesShowTotal");
            bool nonResultSearchesShowTop = manifestSetup.GetAttributeBool("NonResultSearchesShowTop");
            int nonResultSearchesTopCount = manifestSetup.GetAttributeInt("NonResultSearchesTopCount", 10);

            bool searchResultsShowTop = manifestSetup.GetAttributeBool("SearchResultsShowTop");
            int searchResultsTopCount = manifestSetup.GetAttributeInt("SearchResultsTopCount", 10);

            bool commentsShowTotal = manifestSetup.GetAttributeBool("CommentsShowTotal");
            bool commentsShowAccepted = manifestSetup.GetAttributeBool("CommentsShowAccepted");
            bool commentsShowHidden = manifestSetup.GetAttributeBool("CommentsShowHidden");
            bool commentsShowPending = manifestSetup.GetAttributeBool("CommentsShowPending");

            bool cshCallsShowTop = manifestSetup.GetAttributeBool("CSHCallsShowTop");
            int cshCallsTopCount = manifestSetup.GetAttributeInt("CSHCallsTopCount", 10);

            bool browserStatsShowTop = manifestSetup.GetAttributeBool("BrowserStatsShowTop");
            int browserStatsTopCount = manifestSetup.GetAttributeInt("BrowserStatsTopCount", 10);

            bool operatingSystemsStatsShowTop = manifestSetup.GetAttributeBool("OperatingSystemsStatsShowTop");
            int operatingSystemsStatsTopCount = manifestSetup.GetAttributeInt("OperatingSystemsStatsTopCount", 10);

            bool activeUsersShowTotal = manifestSetup.GetAttributeBool("ActiveUsersShowTotal");

            // If nothing is set to true, exit
            if (!topicViewShowTotal && !topicViewShowTop && !nonResultSearchesShowTotal && !nonResultSearchesShowTop &&
                !searchResultsShowTop && !commentsShowTotal && !commentsShowAccepted && !commentsShowHidden &&
                !commentsShowPending && !cshCallsShowTop && !browserStatsShowTop && !operatingSystemsStatsShowTop)
            {
                // ActiveUsersShowTotal alone is enough to produce a manifest, so it is tested
                // apart from the twelve section flags above.
                if (activeUsersShowTotal) { /* Continue, this is an option */ }
                else
                    return null;
            }

            XmlDocument doc = new XmlDocument();
            doc.InnerXml =
@"<html />";

            // The head and body are created and appended first so that AddTableStyle and the
            // section builders have nodes to receive.
            XmlNode head = XmlDocumentWrapper.CreateElement(doc, "head");
            doc.DocumentElement.AppendChild(head);
            AddTableStyle(doc, head);

            XmlNode body = XmlDocumentWrapper.CreateElement(doc, "body");
            doc.DocumentElement.AppendChild(body);

            StringBuilder html = new StringBuilder();
            html.AppendFormat("<h1>{0}</h1>", "Project Manifest");
            html.Append("<p>");

            // The name is escaped with SecurityElement.Escape because the whole header string is
            // later parsed as XML through InnerXml. A raw & or < in the name would make that
            // assignment throw.
            if (!string.IsNullOrEmpty(helpSystemName))
                html.AppendFormat("{0}: {1} <br />", "Project Name", System.Security.SecurityElement.Escape(helpSystemName));
            // {1:d} prints the short date pattern of the server's current culture.
            html.AppendFormat("{0}: {1:d} <br />", "Date", DateTime.Now);

            // Validate options
            DateTime? start = null;
            DateTime? end = null;
            // With filtering off, or a type other than Date or Range, start and end stay null and
            // are passed that way to every section.
            if (dateFilterEnabled)
            {
                if (dateFilterType == ManifestDateFilterType.Date)
                {
                    // The Date filter runs from the task's stored time up to now. If that
                    // attribute was missing, start is null while end is still set.
                    start = dateFilterFromTime;
                    end = DateTime.Now;
                    html.AppendFormat("{0}: {1:d} - {2:d} <br />", "Filtered to date range", start, end);
                }
                else if (dateFilterType == ManifestDateFilterType.Range)
                {
                    end = DateTime.Now;
                    // Range counts back from now: DateFilterFromDays of 30 gives a start 30 days
                    // before the moment of the call.
                    start = DateTime.Now.AddDays(dateFilterFromDays * -1);
                    html.AppendFormat("{0}: {1:d} - {2:d} <br />", "Filtered to date range", start, end);
                }
            }
            html.Append("</p>");

            // Assigning InnerXml replaces the body's content with the parsed header, so it has to
            // come before the section calls that receive this body.
            body.InnerXml = html.ToString();            

            // Each section builder gets its own flags, the key and the shared start and end. Every
            // builder is called here whatever its flags are.
            SetManifestComments(body, liveHelpKey, commentsShowTotal, commentsShowAccepted, commentsShowHidden, commentsShowPending, start, end);
            SetManifestTopicViews(body, liveHelpKey, topicViewShowTotal, topicViewShowTop, topicViewShowTopCount, start, end);
            SetManifestSearches(body, liveHelpKey, nonResultSearchesShowTotal, nonResultSearchesShowTop, nonResultSearchesTopCount, searchResultsShowTop, searchResultsTopCount, start, end);
            SetManifestCSHCalls(body, liveHelpKey, cshCallsShowTop, cshCallsTopCount, start, end);
            SetManifestBrowsers(body, liveHelpKey, browserStatsShowTop, browserStatsTopCount, start, end);
            SetManifestOperatingSystems(body, liveHelpKey, operatingSystemsStatsShowTop, operatingSystemsStatsTopCount, start, end);
            SetManifestRegisteredUsers(body, liveHelpKey, activeUsersShowTotal, start, end);

            return doc;
        }

        /// <summary>
        /// Turns any exception from ThrowOnKeyNotActivatedOrInvalid into false, so
        /// GenerateManifests skips such keys instead of recording an error; otherwise that method's
        /// own result is returned.
        /// </summary>
        private bool IsKeyValid(string liveHelpKey)
        {
            try
            {
                return ThrowOnKeyNotActivatedOrInvalid(liveHelpKey);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists each key that has at least one ManifestTasks row. Null or empty keys are dropped,
        /// and the Contains check keeps the list unique on top of DISTINCT.
        /// </summary>
        private StringList GetAllManifestEnabledProjectKeys()
        {
            StringList keys = new StringList();
            using (DatabaseWrapper wrapper = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    command.CommandText = @"
SELECT DISTINCT LiveHelpKey FROM ProjectSetup
INNER JOIN ManifestTasks ON ManifestTasks.ProjectSetupID = ProjectSetup.ID
";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string key = SqlHelpers.GetSafeDBValue(reader["LiveHelpKey"], string.Empty);
                            if (!string.IsNullOrEmpty(key))
                            {
                                if (!keys.Contains(key))
                                    keys.Add(key);
                            }
                        }
                    }
                }
            }
            return keys;
        }
        #endregion
    }
}
