// Stand-in for the maker's TELTATRO.SqlKit: SQL Server access replaced by MariaDB through MySqlConnector.
// Server "host\instance" means host; no user name means integrated security (the current OS user over the Unix socket).
// Every session runs with sql_mode 'MSSQL,STRICT_ALL_TABLES'; command text is rewritten by SqlCommandWrapper.cs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using TELTATRO.CoreKit;

namespace TELTATRO.SqlKit
{
    /// <summary>A connection to one database of the server; hands out commands that speak the project's T-SQL.</summary>
    public class DatabaseWrapper : IDisposable
    {
        private ExecContext mContext;
        private string mServer;
        private string mDatabase;
        private string mUsername;
        private string mPassword;
        private MySqlConnection mConnection;

        /// <summary>username null or empty means integrated security.</summary>
        public DatabaseWrapper(string server, string database, string username, string password)
            : this(null, server, database, username, password)
        {
        }

        public DatabaseWrapper(ExecContext context, string server, string database, string username, string password)
        {
            mContext = context;
            mServer = server;
            mDatabase = database;
            mUsername = username;
            mPassword = password;
        }

        /// <summary>From a SQL Server connection string (Data Source, Initial Catalog, Integrated Security, User ID, Password).</summary>
        internal static DatabaseWrapper FromConnectionString(string connectionString)
        {
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(connectionString);
            bool integrated = sb.IntegratedSecurity || string.IsNullOrEmpty(sb.UserID);
            return new DatabaseWrapper(sb.DataSource, sb.InitialCatalog, integrated ? null : sb.UserID, integrated ? null : sb.Password);
        }

        public DbConnection Connection { get { return mConnection; } }

        public void Connect()
        {
            try
            {
                mConnection = SqlConnections.Open(mServer, mDatabase, mUsername, mPassword);
                SqlRewriter.GetTableNames(mConnection);
            }
            catch (Exception ex)
            {
                if (mContext != null)
                {
                    mContext.LogLine("SqlKit", string.Format("Cannot connect to database '{0}' on '{1}': {2}", mDatabase, mServer, ex.Message));
                }
                throw;
            }
        }

        public DbCommand CreateCommand()
        {
            if (mConnection == null)
            {
                throw new InvalidOperationException("DatabaseWrapper.Connect() has not been called.");
            }
            return SqlConnections.CreateCommand(mConnection);
        }

        /// <summary>Adds a parameter; the name may come with or without "@"; null becomes DBNull, an enum its number.</summary>
        public void AddWithValue(DbCommand command, string name, object value)
        {
            SqlConnections.AddParameter(command, name, value);
        }

        /// <summary>
        /// The type is never set on the parameter. It only converts the value: a string becomes a
        /// Guid (an empty one becomes DBNull), and other values become invariant text for the
        /// character types.
        /// </summary>
        public void AddWithValue(DbCommand command, string name, object value, SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.UniqueIdentifier:
                    string text = value as string;
                    if (text != null)
                    {
                        value = text.Length == 0 ? (object)DBNull.Value : new Guid(text);
                    }
                    break;
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                case SqlDbType.NChar:
                case SqlDbType.Char:
                case SqlDbType.NText:
                case SqlDbType.Text:
                    if (value != null && !(value is DBNull) && !(value is string))
                    {
                        value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                    break;
            }
            SqlConnections.AddParameter(command, name, value);
        }

        public void Dispose()
        {
            if (mConnection != null)
            {
                mConnection.Dispose();
                mConnection = null;
            }
        }
    }

    /// <summary>A connection to the server itself (no database).</summary>
    public class ServerRawSqlWrapper : IDisposable
    {
        private string mServer;
        private MySqlConnection mConnection;

        public ServerRawSqlWrapper(string server)
        {
            mServer = server;
            IntegratedSecurity = true;
        }

        public bool IntegratedSecurity { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public void Connect()
        {
            mConnection = SqlConnections.Open(mServer, null, IntegratedSecurity ? null : Username, IntegratedSecurity ? null : Password);
        }

        public bool CheckTableExists(string database, string table)
        {
            using (MySqlCommand cmd = mConnection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = BINARY @Database AND TABLE_NAME = @Table";
                cmd.Parameters.AddWithValue("@Database", database);
                cmd.Parameters.AddWithValue("@Table", table);
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
        }

        public void Dispose()
        {
            if (mConnection != null)
            {
                mConnection.Dispose();
                mConnection = null;
            }
        }
    }

    /// <summary>Null-safe reader accessors.</summary>
    public class DbDataReaderWrapper
    {
        private DbDataReader mReader;

        public DbDataReaderWrapper(DbDataReader reader)
        {
            mReader = reader;
        }

        public int GetInt(int ordinal)
        {
            return mReader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(mReader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        public string GetString(int ordinal)
        {
            return mReader.IsDBNull(ordinal) ? null : Convert.ToString(mReader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Tests that a database can be reached (admin program, Basic page).</summary>
    public class SqlTestController : IDisposable
    {
        private string mServer;
        private string mDatabase;
        private string mUsername;
        private string mPassword;

        public SqlTestController(string server, string database, string username, string password)
        {
            mServer = server;
            mDatabase = database;
            mUsername = username;
            mPassword = password;
        }

        /// <summary>Connects to the database and runs a trivial query; throws on failure.</summary>
        public void Run()
        {
            using (DatabaseWrapper db = new DatabaseWrapper(mServer, mDatabase, mUsername, mPassword))
            {
                db.Connect();
                using (DbCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1";
                    cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// There is nothing to release, because Run opens and disposes its own connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class SqlHelpers
    {
        private static readonly string[] smSystemDatabases = { "information_schema", "mysql", "performance_schema", "sys" };

        #region Values

        /// <summary>defaultValue for null/DBNull, else the value converted to T (not unboxed).</summary>
        public static T GetSafeDBValue<T>(this object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            return (T)ConvertTo(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        public static T GetSafeDBValue<T>(this object value)
        {
            return GetSafeDBValue(value, default(T));
        }

        public static object ToSafeDBValue(this string value)
        {
            return value == null ? DBNull.Value : (object)value;
        }

        public static string GetValueString(object value)
        {
            return GetSafeDBValue(value, (string)null);
        }

        public static int GetValueInt(object value)
        {
            return GetSafeDBValue(value, 0);
        }

        public static int GetValueInt(object value, int defaultValue)
        {
            return GetSafeDBValue(value, defaultValue);
        }

        public static DateTime GetValueDateTime(object value, DateTime defaultValue)
        {
            return GetSafeDBValue(value, defaultValue);
        }

        public static string GetValueString(Dictionary<string, object> row, string column)
        {
            return GetSafeDBValue(Get(row, column), (string)null);
        }

        public static int GetValueInt(Dictionary<string, object> row, string column, int defaultValue)
        {
            return GetSafeDBValue(Get(row, column), defaultValue);
        }

        public static bool GetValueBool(Dictionary<string, object> row, string column, bool defaultValue)
        {
            return GetSafeDBValue(Get(row, column), defaultValue);
        }

        public static double GetValueDouble(Dictionary<string, object> row, string column, double defaultValue)
        {
            return GetSafeDBValue(Get(row, column), defaultValue);
        }

        public static Guid GetValueGuid(Dictionary<string, object> row, string column)
        {
            return GetSafeDBValue(Get(row, column), Guid.Empty);
        }

        public static DateTime GetValueDateTime(Dictionary<string, object> row, string column)
        {
            return GetSafeDBValue(Get(row, column), DateTime.MinValue);
        }

        private static object Get(Dictionary<string, object> row, string column)
        {
            object value;
            return row != null && row.TryGetValue(column, out value) ? value : null;
        }

        private static object ConvertTo(object value, Type type)
        {
            if (type == typeof(Guid))
            {
                byte[] bytes = value as byte[];
                return bytes != null ? new Guid(bytes) : new Guid(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, ConvertTo(value, Enum.GetUnderlyingType(type)));
            }
            string text = value as string;
            if (text != null && type == typeof(bool))
            {
                return text == "1" || (text != "0" && bool.Parse(text));
            }
            if (text != null && type == typeof(DateTime))
            {
                return DateTime.Parse(text);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #endregion

        #region Statements

        /// <summary>SELECT columns FROM from [WHERE where]; where is appended verbatim; parameters are keyed without "@".</summary>
        public static List<Dictionary<string, object>> SqlSelect(string connectionString, string from, string columns, string where,
            Dictionary<string, object> parameters)
        {
            return SqlSelect(connectionString, from, columns, where, parameters, null, null);
        }

        public static List<Dictionary<string, object>> SqlSelect(string connectionString, string from, string columns, string where,
            Dictionary<string, object> parameters, string groupBy, string orderBy)
        {
            StringBuilder sql = new StringBuilder("SELECT " + columns + " FROM " + from);
            if (!string.IsNullOrEmpty(where))
            {
                sql.Append(" WHERE " + where);
            }
            if (!string.IsNullOrEmpty(groupBy))
            {
                sql.Append(" GROUP BY " + groupBy);
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                sql.Append(" ORDER BY " + orderBy);
            }

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (DatabaseWrapper db = DatabaseWrapper.FromConnectionString(connectionString))
            {
                db.Connect();
                using (DbCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = sql.ToString();
                    AddParameters(cmd, parameters);
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            for (int i = 0; i < rdr.FieldCount; i++)
                            {
                                row[rdr.GetName(i)] = rdr.GetValue(i);
                            }
                            rows.Add(row);
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>INSERT INTO table (keys) VALUES (values); returns the new identity (0 for a table without one).</summary>
        public static int SqlInsert(string connectionString, string table, Dictionary<string, object> values)
        {
            using (DatabaseWrapper db = DatabaseWrapper.FromConnectionString(connectionString))
            {
                db.Connect();
                return SqlInsert(db.Connection, table, values);
            }
        }

        public static int SqlInsert(DbConnection connection, string table, Dictionary<string, object> values)
        {
            List<string> columns = values.Keys.Select(k => k.TrimStart('@')).ToList();
            using (DbCommand cmd = SqlConnections.CreateCommand((MySqlConnection)connection))
            {
                cmd.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", table,
                    string.Join(", ", columns.Select(c => "[" + c + "]")), string.Join(", ", columns.Select(c => "@" + c)));
                AddParameters(cmd, values);
                cmd.ExecuteNonQuery();
            }
            using (DbCommand cmd = SqlConnections.CreateCommand((MySqlConnection)connection))
            {
                cmd.CommandText = "SELECT @@IDENTITY";
                return Convert.ToInt32(GetSafeDBValue(cmd.ExecuteScalar(), 0.0M));
            }
        }

        /// <summary>Inserts each row of data, using those of the listed columns that the table has.</summary>
        public static int SqlInsert(string connectionString, DataTable data, string table, string[] columns)
        {
            int id = 0;
            using (DatabaseWrapper db = DatabaseWrapper.FromConnectionString(connectionString))
            {
                db.Connect();
                foreach (DataRow row in data.Rows)
                {
                    id = SqlInsert(db.Connection, table, ToValues(row, columns));
                }
            }
            return id;
        }

        /// <summary>UPDATE table SET ... [FROM from] [WHERE where]; returns the rows affected (found rows).</summary>
        public static int SqlUpdate(string connectionString, string table, Dictionary<string, object> values, string from, string where,
            Dictionary<string, object> parameters)
        {
            string set = string.Join(", ", values.Keys.Select(k => string.Format("[{0}] = @set_{0}", k.TrimStart('@'))));
            Dictionary<string, object> all = values.ToDictionary(pair => "set_" + pair.Key.TrimStart('@'), pair => pair.Value);
            foreach (KeyValuePair<string, object> pair in parameters ?? new Dictionary<string, object>())
            {
                all[pair.Key] = pair.Value;
            }
            return Execute(connectionString, "UPDATE " + table + " SET " + set, from, where, all);
        }

        /// <summary>Updates the listed columns (those the table has) from the first row of data.</summary>
        public static int SqlUpdate(string connectionString, string table, DataTable data, string from, string where,
            Dictionary<string, object> parameters, string[] columns)
        {
            return SqlUpdate(connectionString, table, ToValues(data.Rows[0], columns), from, where, parameters);
        }

        /// <summary>DELETE FROM table [FROM from] [WHERE where]; returns the rows affected.</summary>
        public static int SqlDelete(string connectionString, string table, string from, string where, Dictionary<string, object> parameters)
        {
            return Execute(connectionString, "DELETE FROM " + table, from, where, parameters);
        }

        private static int Execute(string connectionString, string statement, string from, string where, Dictionary<string, object> parameters)
        {
            if (!string.IsNullOrEmpty(from))
            {
                statement += " FROM " + from;
            }
            if (!string.IsNullOrEmpty(where))
            {
                statement += " WHERE " + where;
            }
            using (DatabaseWrapper db = DatabaseWrapper.FromConnectionString(connectionString))
            {
                db.Connect();
                using (DbCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = statement;
                    AddParameters(cmd, parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        private static void AddParameters(DbCommand cmd, Dictionary<string, object> parameters)
        {
            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> pair in parameters)
                {
                    SqlConnections.AddParameter(cmd, pair.Key, pair.Value);
                }
            }
        }

        private static Dictionary<string, object> ToValues(DataRow row, string[] columns)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            foreach (string column in columns)
            {
                if (row.Table.Columns.Contains(column))
                {
                    values[column] = row[column];
                }
            }
            return values;
        }

        #endregion

        #region Server and databases

        /// <summary>Whether the server is this machine.</summary>
        public static bool IsLocal(string server)
        {
            return SqlConnections.IsLocalHost(SqlConnections.HostOf(server));
        }

        /// <summary>Whether the server is an Express-like edition (read from the server); throws if it cannot be reached.</summary>
        public static bool IsSqlExpress(string server, string username, string password)
        {
            using (MySqlConnection connection = SqlConnections.Open(server, null, username, password))
            using (MySqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT CONCAT(@@version_comment, ' ', @@version)";
                string edition = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                return edition.IndexOf("Express", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static bool TryIsSqlExpress(string server, string username, string password)
        {
            try
            {
                return IsSqlExpress(server, username, password);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Runs a script whose batches are separated by lines holding only GO.</summary>
        public static void ExecuteScript(string server, string database, string username, string password, string scriptText)
        {
            using (DatabaseWrapper db = new DatabaseWrapper(server, database, username, password))
            {
                db.Connect();
                foreach (string batch in Regex.Split(scriptText, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (Regex.Replace(batch, @"--[^\n]*|/\*.*?\*/", string.Empty, RegexOptions.Singleline).Trim().Length == 0)
                    {
                        continue;
                    }
                    using (DbCommand cmd = db.CreateCommand())
                    {
                        cmd.CommandText = batch;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public static void CreateDatabase(string server, string name, string username, string password)
        {
            ExecuteOnServer(server, username, password, "CREATE DATABASE " + QuoteName(name) + " CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci");
        }

        public static void DropDatabase(string server, string name, string username, string password)
        {
            ExecuteOnServer(server, username, password, "DROP DATABASE IF EXISTS " + QuoteName(name));
        }

        public static bool DatabaseExists(string server, string name, string username, string password)
        {
            return ListDatabases(server, username, password).Contains(name);
        }

        /// <summary>The user databases of the server (not the server's own schemas).</summary>
        public static List<string> ListDatabases(string server, string username, string password)
        {
            List<string> names = new List<string>();
            using (MySqlConnection connection = SqlConnections.Open(server, null, username, password))
            using (MySqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SHOW DATABASES";
                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        if (!smSystemDatabases.Contains(rdr.GetString(0)))
                        {
                            names.Add(rdr.GetString(0));
                        }
                    }
                }
            }
            return names;
        }

        private static void ExecuteOnServer(string server, string username, string password, string sql)
        {
            using (MySqlConnection connection = SqlConnections.Open(server, null, username, password))
            using (MySqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
            SqlRewriter.ClearTableNames();
        }

        private static string QuoteName(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        #endregion
    }

    /// <summary>Opens MariaDB connections for SQL Server style server names and credentials.</summary>
    internal static class SqlConnections
    {
        /// <summary>MSSQL: [brackets], ||, "identifiers"; STRICT_ALL_TABLES: bad values fail as on SQL Server instead of being mangled.</summary>
        public const string SqlMode = "MSSQL,STRICT_ALL_TABLES";
        public const string SocketPath = "/run/mysqld/mysqld.sock";

        /// <summary>"host\instance" -> host; ".", "(local)" -> localhost.</summary>
        public static string HostOf(string server)
        {
            string host = (server ?? string.Empty).Trim();
            int i = host.IndexOf('\\');
            if (i >= 0)
            {
                host = host.Substring(0, i);
            }
            if (host.Length == 0 || host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase))
            {
                host = "localhost";
            }
            return host;
        }

        public static bool IsLocalHost(string host)
        {
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "::1"
                || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            try
            {
                return host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>username null or empty: integrated security, i.e. the current OS user through the Unix socket, no password.</summary>
        public static MySqlConnection Open(string server, string database, string username, string password)
        {
            string host = HostOf(server);
            MySqlConnectionStringBuilder sb = new MySqlConnectionStringBuilder();
            if (string.IsNullOrEmpty(username))
            {
                if (IsLocalHost(host))
                {
                    sb.Server = SocketPath;
                    sb.ConnectionProtocol = MySqlConnectionProtocol.UnixSocket;
                }
                else
                {
                    sb.Server = host;
                }
                sb.UserID = Environment.UserName;
            }
            else
            {
                sb.Server = IsLocalHost(host) ? "localhost" : host;
                sb.UserID = username;
                sb.Password = password ?? string.Empty;
            }
            if (!string.IsNullOrEmpty(database))
            {
                sb.Database = database;
            }

            MySqlConnection connection = new MySqlConnection(sb.ConnectionString);
            try
            {
                connection.Open();
                using (MySqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SET SESSION sql_mode = '" + SqlMode + "'";
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        public static DbCommand CreateCommand(MySqlConnection connection)
        {
            return new SqlCommandWrapper(connection.CreateCommand());
        }

        public static void AddParameter(DbCommand command, string name, object value)
        {
            if (value == null)
            {
                value = DBNull.Value;
            }
            else if (value is Enum)
            {
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            }
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@") ? name : "@" + name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }
    }
}
