// Stand-in for SQL Server: TDS over loopback, statements run by SQLite.
// This file is the SQL side: it splits a T-SQL batch into statements, translates the little
// T-SQL that DBController and Schema.sql use, and runs each statement on the one in-memory
// SQLite database that all client sessions share (guarded by a lock).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>An error to send back as an ERROR token.</summary>
    sealed class SqlFailure : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlFailure(int number, byte cls, string message) : base(message)
        {
            Number = number;
            Class = cls;
        }
    }

    /// <summary>What one statement produced: a result set (Columns not null) or a row count.</summary>
    sealed class StatementResult
    {
        public string Verb;               // first keyword, upper case: SELECT, INSERT, CREATE...
        public string[] Names;            // result column names, null when no result set
        public string[] DeclTypes;        // declared type per column, null for expressions
        public List<object[]> Rows;       // values as SQLite gives them: long, double, string, byte[], null
        public long RowsAffected = -1;    // -1 when the statement counts nothing
    }

    sealed class Engine
    {
        // Literals, quoted names and comments (kept as they are), then the other tokens.
        const string Quoted = @"'(?:[^']|'')*'|""[^""]*""|\[[^\]]*\]|--[^\n]*|/\*[\s\S]*?\*/";
        static readonly Regex Tokens = new Regex(Quoted + @"|@@?\w+|\w+|\S", RegexOptions.Compiled);
        static readonly Regex Translations = new Regex(Quoted +
            @"|(?<identity>\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY\b)" +
            @"|(?<max>\(\s*max\s*\))" +
            @"|(?<scope>\bSCOPE_IDENTITY\s*\(\s*\))" +
            @"|(?<var>(?<!@)@\w+)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static readonly Regex InsertTarget = new Regex(@"^\s*INSERT\s+(?:INTO\s+)?(?:[\w\[\]]+\.)*\[?(\w+)\]?",
            RegexOptions.IgnoreCase);
        static readonly HashSet<string> Verbs = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER" };

        readonly SqliteConnection connection;
        readonly object gate = new object();

        public Engine(string schema)
        {
            connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            foreach (string statement in Split(schema))
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = Translate(statement, null, null);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Runs a batch. Parameter names are keys with their '@', matched without regard to case.
        /// Results of the statements run before a failure are kept; the failure comes last.
        /// </summary>
        public List<StatementResult> Execute(string batch, Dictionary<string, object> parameters, out SqlFailure failure)
        {
            var results = new List<StatementResult>();
            failure = null;
            List<string> statements = Split(batch);
            try
            {
                // Like SQL Server, check the whole batch before running any of it.
                foreach (string statement in statements)
                    Translate(statement, null, parameters);
                lock (gate)
                {
                    long? scopeIdentity = null;
                    foreach (string statement in statements)
                    {
                        StatementResult result = Run(Translate(statement, scopeIdentity, parameters), parameters, ref scopeIdentity);
                        if (result != null)
                            results.Add(result);
                    }
                }
            }
            catch (SqlFailure f)
            {
                failure = f;
            }
            return results;
        }

        /// <summary>
        /// Splits at semicolons and where a new statement starts without one, as in
        /// "INSERT ... VALUES(...) SELECT SCOPE_IDENTITY()".
        /// </summary>
        static List<string> Split(string sql)
        {
            var statements = new List<string>();
            int start = 0, depth = 0;
            string first = null, previous = null;
            bool hasValues = false;
            void Cut(int end, int next)
            {
                if (sql.Substring(start, end - start).Trim().Length > 0)
                    statements.Add(sql.Substring(start, end - start));
                start = next;
                first = previous = null;
                hasValues = false;
            }
            foreach (Match m in Tokens.Matches(sql))
            {
                string token = m.Value.ToUpperInvariant();
                if (token.StartsWith("--") || token.StartsWith("/*"))
                    continue;
                if (token == "(")
                    depth++;
                else if (token == ")")
                    depth--;
                else if (token == ";" && depth == 0)
                {
                    Cut(m.Index, m.Index + 1);
                    continue;
                }
                else if (depth == 0 && first != null && first != "WITH" && Verbs.Contains(token)
                    && !(token == "SELECT" && (previous == "UNION" || previous == "ALL" || previous == "EXCEPT"
                                               || previous == "INTERSECT" || (first == "INSERT" && !hasValues))))
                {
                    Cut(m.Index, m.Index);
                }
                first = first ?? token;
                hasValues |= token == "VALUES";
                previous = token;
            }
            Cut(sql.Length, sql.Length);
            return statements;
        }

        /// <summary>
        /// Rewrites T-SQL into SQLite's dialect: identity columns, (max) lengths, SCOPE_IDENTITY().
        /// With parameters given, every @variable must be among them (error 137 otherwise).
        /// </summary>
        static string Translate(string statement, long? scopeIdentity, Dictionary<string, object> parameters)
        {
            return Translations.Replace(statement, m =>
            {
                if (m.Groups["identity"].Success)
                    return "INTEGER PRIMARY KEY AUTOINCREMENT";
                if (m.Groups["max"].Success)
                    return " max"; // SQLite keeps "nvarchar max" as the declared type
                if (m.Groups["scope"].Success)
                    return scopeIdentity.HasValue ? scopeIdentity.Value.ToString(CultureInfo.InvariantCulture) : "NULL";
                if (m.Groups["var"].Success && parameters != null && !parameters.ContainsKey(m.Value))
                    throw new SqlFailure(137, 15, "Must declare the scalar variable \"" + m.Value + "\".");
                return m.Value;
            });
        }

        StatementResult Run(string sql, Dictionary<string, object> parameters, ref long? scopeIdentity)
        {
            sqlite3 db = connection.Handle;
            if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt statement, out string _) != raw.SQLITE_OK)
                throw Failure(db);
            if (statement == null || statement.IsInvalid)
                return null; // nothing but comments
            using (statement)
            {
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(statement); i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(statement, i).utf8_to_string();
                    if (name == null || !parameters.TryGetValue(name, out object value))
                        throw new SqlFailure(137, 15, "Must declare the scalar variable \"" + name + "\".");
                    Bind(statement, i, value);
                }

                var result = new StatementResult { Verb = FirstWord(sql) };
                int columns = raw.sqlite3_column_count(statement);
                if (columns > 0)
                {
                    result.Names = new string[columns];
                    result.DeclTypes = new string[columns];
                    result.Rows = new List<object[]>();
                    for (int c = 0; c < columns; c++)
                    {
                        result.Names[c] = raw.sqlite3_column_name(statement, c).utf8_to_string();
                        result.DeclTypes[c] = raw.sqlite3_column_decltype(statement, c).utf8_to_string();
                    }
                }

                int rc;
                while ((rc = raw.sqlite3_step(statement)) == raw.SQLITE_ROW)
                {
                    if (columns > 0)
                        result.Rows.Add(ReadRow(statement, columns));
                }
                if (rc != raw.SQLITE_DONE)
                    throw Failure(db);

                if (columns > 0)
                    result.RowsAffected = result.Rows.Count;
                else if (result.Verb == "INSERT" || result.Verb == "UPDATE" || result.Verb == "DELETE")
                {
                    result.RowsAffected = raw.sqlite3_changes(db);
                    // SCOPE_IDENTITY() only sees inserts into tables with an identity column.
                    if (result.Verb == "INSERT" && result.RowsAffected > 0 && HasIdentity(InsertTarget.Match(sql).Groups[1].Value))
                        scopeIdentity = raw.sqlite3_last_insert_rowid(db);
                }
                return result;
            }
        }

        static object[] ReadRow(sqlite3_stmt statement, int columns)
        {
            var row = new object[columns];
            for (int c = 0; c < columns; c++)
            {
                switch (raw.sqlite3_column_type(statement, c))
                {
                    case raw.SQLITE_INTEGER: row[c] = raw.sqlite3_column_int64(statement, c); break;
                    case raw.SQLITE_FLOAT: row[c] = raw.sqlite3_column_double(statement, c); break;
                    case raw.SQLITE_TEXT: row[c] = raw.sqlite3_column_text(statement, c).utf8_to_string(); break;
                    case raw.SQLITE_BLOB: row[c] = raw.sqlite3_column_blob(statement, c).ToArray(); break;
                    default: row[c] = null; break;
                }
            }
            return row;
        }

        /// <summary>
        /// Guids are kept as their 16 bytes (as they travel in TDS) so "where Id = @id" compares
        /// blobs; date-times as ISO text.
        /// </summary>
        static void Bind(sqlite3_stmt statement, int index, object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    raw.sqlite3_bind_null(statement, index); break;
                case bool b: raw.sqlite3_bind_int64(statement, index, b ? 1 : 0); break;
                case byte _:
                case short _:
                case int _:
                case long _:
                    raw.sqlite3_bind_int64(statement, index, Convert.ToInt64(value)); break;
                case decimal d when d == decimal.Truncate(d) && Math.Abs(d) <= long.MaxValue:
                    raw.sqlite3_bind_int64(statement, index, (long)d); break;
                case decimal d: raw.sqlite3_bind_double(statement, index, (double)d); break;
                case float f: raw.sqlite3_bind_double(statement, index, f); break;
                case double d: raw.sqlite3_bind_double(statement, index, d); break;
                case string s: raw.sqlite3_bind_text(statement, index, s); break;
                case byte[] bytes when bytes.Length == 0: raw.sqlite3_bind_zeroblob(statement, index, 0); break;
                case byte[] bytes: raw.sqlite3_bind_blob(statement, index, bytes); break;
                case Guid g: raw.sqlite3_bind_blob(statement, index, g.ToByteArray()); break;
                case DateTime t: raw.sqlite3_bind_text(statement, index, FormatDateTime(t)); break;
                default: throw new SqlFailure(206, 16, "Operand type clash: " + value.GetType().Name + " is not supported.");
            }
        }

        public static string FormatDateTime(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        bool HasIdentity(string table)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = $name COLLATE NOCASE";
                command.Parameters.AddWithValue("$name", table);
                return command.ExecuteScalar() is string create && create.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        static string FirstWord(string sql)
        {
            foreach (Match m in Tokens.Matches(sql))
            {
                if (!m.Value.StartsWith("--") && !m.Value.StartsWith("/*"))
                    return m.Value.ToUpperInvariant();
            }
            return "";
        }

        /// <summary>SQLite's error as the SQL Server error that says the same, where there is one.</summary>
        static SqlFailure Failure(sqlite3 db)
        {
            string message = raw.sqlite3_errmsg(db).utf8_to_string();
            Match m = Regex.Match(message, @"^no such table: (?:\w+\.)?(.+)$");
            if (m.Success)
                return new SqlFailure(208, 16, "Invalid object name '" + m.Groups[1].Value + "'.");
            m = Regex.Match(message, @"^no such column: (.+)$");
            if (m.Success)
                return new SqlFailure(207, 16, "Invalid column name '" + m.Groups[1].Value + "'.");
            if (message.StartsWith("NOT NULL constraint failed: "))
                return new SqlFailure(515, 16, "Cannot insert the value NULL into column '" + message.Substring(28) + "'; column does not allow nulls. INSERT fails.");
            if (message.Contains("syntax error"))
                return new SqlFailure(102, 15, "Incorrect syntax (SQLite: " + message + ").");
            return new SqlFailure(50000, 16, "SQLite: " + message);
        }
    }
}
