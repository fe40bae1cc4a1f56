// Stand-in for the maker's TELTATRO.SqlKit: SQL Server access replaced by MariaDB through MySqlConnector.
// This file: the command every DatabaseWrapper hands out, and the generic rewrite of T-SQL text into MariaDB text, so
// that the project's SQL stays as written. The rules, in the order applied: drop ';' before WITH, WITH -> WITH RECURSIVE,
// drop the dbo schema, DELETE T -> DELETE FROM T, DELETE ... FROM with joins, UPDATE ... FROM, bit compared to
// 'True'/'False' -> 1/0, '+' on strings -> '||', '{guid}' literals -> 'guid', float -> DOUBLE, @@IDENTITY/SCOPE_IDENTITY(),
// integer AVG, and last the table-name case.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace TELTATRO.SqlKit
{
    /// <summary>
    /// A DbCommand that delegates to a MySqlCommand and rewrites its text (CommandType.Text) just before execution.
    /// </summary>
    internal class SqlCommandWrapper : DbCommand
    {
        private MySqlCommand mCommand;
        private string mCommandText = string.Empty;

        public SqlCommandWrapper(MySqlCommand command)
        {
            mCommand = command;
        }

        public override string CommandText { get { return mCommandText; } set { mCommandText = value ?? string.Empty; } }

        public override int CommandTimeout { get { return mCommand.CommandTimeout; } set { mCommand.CommandTimeout = value; } }

        public override CommandType CommandType { get { return mCommand.CommandType; } set { mCommand.CommandType = value; } }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get { return mCommand.UpdatedRowSource; } set { mCommand.UpdatedRowSource = value; } }

        protected override DbConnection DbConnection
        {
            get { return mCommand.Connection; }
            set { mCommand.Connection = (MySqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return mCommand.Parameters; } }

        protected override DbTransaction DbTransaction
        {
            get { return mCommand.Transaction; }
            set { mCommand.Transaction = (MySqlTransaction)value; }
        }

        public override void Cancel() { mCommand.Cancel(); }

        /// <summary>
        /// Prepare does nothing. The text that runs is only rewritten when the command executes, so
        /// there is nothing final to prepare before then.
        /// </summary>
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return mCommand.CreateParameter(); }

        public override int ExecuteNonQuery()
        {
            PrepareText();
            int ret = mCommand.ExecuteNonQuery();
            AfterExecute();
            return ret;
        }

        public override object ExecuteScalar()
        {
            PrepareText();
            return mCommand.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            PrepareText();
            return mCommand.ExecuteReader(behavior);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                mCommand.Dispose();
            }
            base.Dispose(disposing);
        }

        private void PrepareText()
        {
            if (mCommand.CommandType == CommandType.Text)
            {
                mCommand.CommandText = SqlRewriter.Rewrite(mCommandText, SqlRewriter.GetTableNames(mCommand.Connection));
            }
            else
            {
                mCommand.CommandText = mCommandText;
            }
        }

        private void AfterExecute()
        {
            // A schema change makes the cached table names (for the table-name case) stale.
            if (mCommand.CommandType == CommandType.Text && SqlRewriter.IsSchemaChange(mCommandText))
            {
                SqlRewriter.ClearTableNames();
            }
        }
    }

    /// <summary>
    /// Rewrites the T-SQL forms that MariaDB (sql_mode=MSSQL) lacks, with regular expressions on the text.
    /// String literals and comments are taken out first, so only the rules for 'True'/'False', '+' and '{guid}' ever look at a literal.
    /// </summary>
    internal static class SqlRewriter
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        private const string Id = @"(?:\[[^\]]+\]|\w+)";
        // Statement start: white space and taken-out comments ("\u0001n\u0002").
        private const string Lead = "^((?:\\s|\u0001\\d+\u0002)*)";
        private const string LiteralStart = "\u0001";
        private const string LiteralEnd = "\u0002";

        private static readonly Regex smSplit = new Regex(@"'(?:[^']|'')*'|--[^\n]*|/\*.*?\*/", Options);
        private static readonly Regex smPlaceholder = new Regex("\u0001(\\d+)\u0002", Options);
        private static readonly Regex smSemicolonBeforeWith = new Regex(Lead + @";\s*(?=WITH\b)", Options);
        private static readonly Regex smPlainWith = new Regex(Lead + @"WITH\s+(?!RECURSIVE\b)", Options);
        private static readonly Regex smDboSchema = new Regex(@"(" + Id + @")\s*\.\s*(?:\[dbo\]|dbo)\s*\.", Options);
        private static readonly Regex smDeleteWithoutFrom = new Regex(Lead + @"DELETE\s+(?!FROM\b)(" + Id + @")(\s*(?:WHERE\b.*)?)$", Options);
        private static readonly Regex smDeleteFromFrom = new Regex(Lead + @"DELETE\s+FROM\s+(" + Id + @")\s+FROM\b", Options);
        private static readonly Regex smDeleteTargetFrom = new Regex(Lead + @"DELETE\s+(?!FROM\b)(" + Id + @")(\s+FROM\s+)(.*)$", Options);
        private static readonly Regex smUpdateFrom = new Regex(Lead + @"UPDATE\s+(\S+)\s+SET\s+((?:(?!\bWHERE\b).)*?)\s+FROM\s+(.*?)\s+WHERE\s+(.*)$", Options);
        private static readonly Regex smComparedToLiteral = new Regex(@"(=|<>|!=)(\s*)\u0001(\d+)\u0002", Options);
        private static readonly Regex smPlusBesideLiteral = new Regex(@"(?<=\u0002\s*)\+|\+(?=\s*\u0001)", Options);
        private static readonly Regex smBracedGuid = new Regex(@"^'\{([0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12})\}'$", Options);
        private static readonly Regex smAsFloat = new Regex(@"\bAS\s+float\b", Options);
        private static readonly Regex smIdentity = new Regex(@"@@IDENTITY\b|\bSCOPE_IDENTITY\s*\(\s*\)", Options);
        private static readonly Regex smAverage = new Regex(@"\bAVG\s*\(\s*([\w.\[\]]+)\s*\)", Options);
        private static readonly Regex smTableName = new Regex(
            @"(?<=\b(?:FROM|JOIN|INTO|UPDATE|TABLE|DELETE)\s+\(*\s*)" + Id + @"|\[[^\]]+\](?=\s*\.)|(?<![\w@.\[\u0001])\w+(?=\s*\.)", Options);
        private static readonly Regex smSchemaChange = new Regex(@"^(?>\s+|--[^\n]*|/\*.*?\*/)*(?:CREATE|DROP|ALTER|RENAME)\b", Options);
        private static readonly HashSet<string> smNotAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ON", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "JOIN", "WHERE", "GROUP", "ORDER", "SET", "UNION", "AS"
        };

        private static readonly Dictionary<string, Dictionary<string, string>> smTableNames =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public static bool IsSchemaChange(string sql)
        {
            return smSchemaChange.IsMatch(sql ?? string.Empty);
        }

        public static void ClearTableNames()
        {
            lock (smTableNames)
            {
                smTableNames.Clear();
            }
        }

        /// <summary>The tables of the connection's current database (any case -> spelling), read once and cached.</summary>
        public static Dictionary<string, string> GetTableNames(MySqlConnection connection)
        {
            string database = connection.Database;
            if (string.IsNullOrEmpty(database))
            {
                return null;
            }
            string key = connection.DataSource + "\n" + database;
            lock (smTableNames)
            {
                Dictionary<string, string> names;
                if (smTableNames.TryGetValue(key, out names))
                {
                    return names;
                }
            }
            Dictionary<string, string> tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (MySqlCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()";
                using (MySqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        tables[rdr.GetString(0)] = rdr.GetString(0);
                    }
                }
            }
            if (tables.Count > 0)
            {
                lock (smTableNames)
                {
                    smTableNames[key] = tables;
                }
            }
            return tables;
        }

        /// <summary>Applies the rules in the order listed at the top of this file (the table-name case when tableNames is given).</summary>
        public static string Rewrite(string sql, Dictionary<string, string> tableNames)
        {
            // Take out literals and comments: "\u0001n\u0002" stands for the n-th one.
            List<string> literals = new List<string>();
            string text = smSplit.Replace(sql, m =>
            {
                literals.Add(m.Value);
                return LiteralStart + (literals.Count - 1) + LiteralEnd;
            });

            text = smSemicolonBeforeWith.Replace(text, "$1");
            text = smPlainWith.Replace(text, "$1WITH RECURSIVE ");
            text = smDboSchema.Replace(text, "$1.");
            text = smDeleteWithoutFrom.Replace(text, "$1DELETE FROM $2$3");
            text = smDeleteFromFrom.Replace(text, "$1DELETE $2 FROM");
            text = smDeleteTargetFrom.Replace(text, ReplaceAliasedDeleteTarget);
            text = smUpdateFrom.Replace(text, ReplaceUpdateFrom);
            text = smComparedToLiteral.Replace(text, m =>
            {
                string literal = literals[int.Parse(m.Groups[3].Value)];
                if (string.Equals(literal, "'True'", StringComparison.OrdinalIgnoreCase))
                {
                    return m.Groups[1].Value + m.Groups[2].Value + "1";
                }
                if (string.Equals(literal, "'False'", StringComparison.OrdinalIgnoreCase))
                {
                    return m.Groups[1].Value + m.Groups[2].Value + "0";
                }
                return m.Value;
            });
            text = smPlusBesideLiteral.Replace(text, "||");
            for (int i = 0; i < literals.Count; i++)
            {
                literals[i] = smBracedGuid.Replace(literals[i], m => "'" + m.Groups[1].Value.ToLowerInvariant() + "'");
            }
            text = smAsFloat.Replace(text, "AS DOUBLE");
            text = smIdentity.Replace(text, m => m.Value.StartsWith("@") ? "CAST(@@IDENTITY AS DECIMAL(38,0))" : "CAST(LAST_INSERT_ID() AS DECIMAL(38,0))");
            text = smAverage.Replace(text, "TRUNCATE(AVG($1), 0)");
            if (tableNames != null && tableNames.Count > 0)
            {
                text = smTableName.Replace(text, m => MapTableName(m.Value, tableNames));
            }

            return smPlaceholder.Replace(text, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>"DELETE T FROM ... JOIN T a ON ..." must name the alias in MariaDB.</summary>
        private static string ReplaceAliasedDeleteTarget(Match m)
        {
            string target = m.Groups[2].Value;
            string from = m.Groups[4].Value;
            Match alias = Regex.Match(from, @"(?<![\w.\[])" + Regex.Escape(target) + @"(?![\w\]])\s+(?:AS\s+)?(\w+)", Options);
            if (alias.Success && !smNotAlias.Contains(alias.Groups[1].Value))
            {
                target = alias.Groups[1].Value;
            }
            return m.Groups[1].Value + "DELETE " + target + m.Groups[3].Value + from;
        }

        /// <summary>T-SQL "UPDATE T SET ... FROM joins WHERE ..." -> MariaDB "UPDATE joins SET ... WHERE ...".</summary>
        private static string ReplaceUpdateFrom(Match m)
        {
            string target = m.Groups[2].Value;
            string from = m.Groups[4].Value;
            if (!Regex.IsMatch(from, @"(?<![\w.\[])" + Regex.Escape(target) + @"(?![\w\]])", Options))
            {
                from = target + ", " + from;
            }
            return m.Groups[1].Value + "UPDATE " + from + " SET " + m.Groups[3].Value + " WHERE " + m.Groups[5].Value;
        }

        /// <summary>A table name written in another case gets the schema's spelling (names are case-sensitive here).</summary>
        private static string MapTableName(string name, Dictionary<string, string> tableNames)
        {
            bool bracketed = name.StartsWith("[");
            string bare = bracketed ? name.Substring(1, name.Length - 2) : name;
            string spelling;
            if (!tableNames.TryGetValue(bare, out spelling) || spelling == bare)
            {
                return name;
            }
            return bracketed ? "[" + spelling + "]" : spelling;
        }
    }
}
