/*
 * Handles the Feedback database of a Pulse server. Install creates it, runs the bundled
 * Feedback.sql script and then adds the registration e-mail row. Uninstall only checks that the
 * database exists. ImportData copies rows table by table from another database. Server, database
 * name and login come from the settable properties, which must be set before any of these calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.LiveHelpServerKit;
using TELTATRO.SqlKit;

namespace B3.InstallFeedbackServerKit
{
    /// <summary>Creates, uninstalls and imports the Feedback database of a Pulse server.</summary>
    public class DatabaseCreator
    {
        /// <summary>The beginning of the name of every Feedback database this installer creates.</summary>
        public static readonly string DatabaseNamePrefix = "TorbeTraPulse";

        /// <summary>The Feedback tables in the order their foreign keys need.</summary>
        private static readonly string[] smTables = { "ProjectSetup", "Topic", "Comment", "Rating", "TopicView", "BrowserStats",
            "OperatingSystemStats", "SearchQuery", "SearchTerm", "SearchStem", "SearchParsedQuery", "Search", "Synonym",
            "ExcludedIP", "ProjectUsers", "ProjectEmailSetup", "ManifestSetup", "ManifestTasks", "UserProfile" };

        /// <summary>
        /// A fresh ExecContext is the default log target; callers may replace it.
        /// </summary>
        public DatabaseCreator()
        {
            ExecContext = new ExecContext();
        }

        public string ServerName { get; set; }

        public string DatabaseName { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public ExecContext ExecContext { get; set; }

        /// <summary>Creates the Feedback database with its schema and the registration e-mail template.</summary>
        public void Install()
        {
            ExecContext.LogStandard(string.Format("Creating the Feedback database {0}", DatabaseName));
            SqlHelpers.CreateDatabase(ServerName, DatabaseName, Username, Password);
            SqlHelpers.ExecuteScript(ServerName, DatabaseName, Username, Password, ReadScript("Feedback.sql"));
            // Runs after the script, on a new connection to the newly created database.
            using (DatabaseWrapper wrapper = new DatabaseWrapper(ServerName, DatabaseName, Username, Password))
            {
                wrapper.Connect();
                LiveHelpServerController.InsertRegistrationEmail(wrapper);
            }
        }

        /// <summary>Takes the database out of this installation. Its data stays on the server for a later import.</summary>
        public void Uninstall()
        {
            // Nothing is dropped: a missing database is an error, and an existing one is only
            // logged as kept.
            if (!SqlHelpers.DatabaseExists(ServerName, DatabaseName, Username, Password))
            {
                throw new InvalidOperationException(string.Format("The database {0} does not exist on {1}.", DatabaseName, ServerName));
            }
            ExecContext.LogStandard(string.Format("The Feedback database {0} is kept on {1}", DatabaseName, ServerName));
        }

        /// <summary>Copies the Feedback data of an older Feedback Server database into this database.</summary>
        public bool ImportData(string serverName, string database, string username, string password)
        {
            string source = ConnectionString(serverName, database, username, password);
            string target = ConnectionString(ServerName, DatabaseName, Username, Password);
            // Tables are copied in smTables order, so parent rows exist before the rows that refer
            // to them.
            foreach (string table in smTables)
            {
                ExecContext.LogStandard(string.Format("Importing {0}", table));
                // Columns come from the target, so any source column the target lacks is left out
                // of each row; a source row with A, B and C copied into a target with A and C
                // inserts only A and C.
                List<string> columns = GetColumns(ServerName, DatabaseName, Username, Password, table);
                foreach (Dictionary<string, object> row in SqlHelpers.SqlSelect(source, table, "*", null, null))
                {
                    // One insert per row, keeping the source's own key values.
                    SqlHelpers.SqlInsert(target, table, row.Where(a => columns.Contains(a.Key)).ToDictionary(a => a.Key, a => a.Value));
                }
            }
            // There is no false path; the method either finishes the loop or leaves it through an
            // exception.
            return true;
        }

        internal static string ReadScript(string name)
        {
            // The resources: URL is turned into a file path and the whole script is read as one
            // string.
            return File.ReadAllText(new Url("resources:Database/" + name).ToFileSystemPath());
        }

        internal static string ConnectionString(string server, string database, string username, string password)
        {
            // Uses the connection string that LiveHelpServerController builds, so source and
            // target are written in the same format.
            return new LiveHelpServerController(server, database, username, password, null).ConnectionString;
        }

        private static List<string> GetColumns(string server, string database, string username, string password, string table)
        {
            using (DatabaseWrapper wrapper = new DatabaseWrapper(server, database, username, password))
            {
                wrapper.Connect();
                using (DbCommand command = wrapper.CreateCommand())
                {
                    // WHERE 1 = 0 returns no rows but still gives the reader the table's column
                    // list.
                    command.CommandText = string.Format("SELECT * FROM [{0}] WHERE 1 = 0", table);
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        // Names in column order; a table with ID and Name gives ["ID", "Name"].
                        return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    }
                }
            }
        }
    }
}
