// Stand-in for Microsoft SQL Server, for development and tests only, not a product: the statements of
// one TDS connection, run on its own SQLite connection, with the few T-SQL forms that the program
// sends and SQLite lacks: SELECT TOP n, sys.procedures, CREATE PROCEDURE, EXEC and GETDATE().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Session : IDisposable
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bAS\b(.*)$", Options);
        static readonly Regex Exec = new Regex(@"^\s*EXEC(?:UTE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*)$", Options);
        static readonly Regex Argument = new Regex(@"(@\w+)\s*=\s*(N?'(?:[^']|'')*'|@\w+|[-+]?[\d.]+|NULL)", Options);
        static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?\s+(.*?)[\s;]*$", Options);
        readonly SqliteConnection connection;
        bool inTransaction;
        long descriptor;

        public Session(string dbFile)
        {
            connection = new SqliteConnection("Data Source=" + dbFile);
            connection.Open();
            // GETDATE here returns local time as text in yyyy-MM-dd HH:mm:ss.fff form, whereas SQL
            // Server's GETDATE returns a datetime value.
            connection.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Execute("CREATE TABLE IF NOT EXISTS sys_procedures (name NVARCHAR(128) COLLATE NOCASE PRIMARY KEY, definition NVARCHAR)");
        }

        /// <summary>
        /// One batch. CREATE PROCEDURE stores its whole text by name and runs nothing, as SQL
        /// Server does; EXEC runs a stored procedure; anything else goes to SQLite.
        /// </summary>
        public void Run(string sql, Dictionary<string, object> parameters, BinaryWriter w, byte done)
        {
            Match m = CreateProcedure.Match(sql);
            if (m.Success)
            {
                Sqlite("INSERT INTO sys_procedures (name, definition) VALUES (@name, @definition)",
                    new Dictionary<string, object> { { "@name", m.Groups[1].Value }, { "@definition", sql } }, w, done);
                return;
            }
            sql = Regex.Replace(sql, @"\bsys\.procedures\b", "sys_procedures", RegexOptions.IgnoreCase);
            // Only a TOP at the very start of the batch becomes LIMIT. SQL Server also accepts TOP
            // in subqueries and in UPDATE or DELETE, and those pass through here unchanged.
            sql = Top.Replace(sql, "$1$3 LIMIT $2");
            m = Exec.Match(sql);
            if (!m.Success)
            {
                Sqlite(sql, parameters, w, done);
                return;
            }
            var arguments = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Only named arguments (@p = value) are bound. Positional arguments, which SQL Server
            // binds in declared order, are ignored here, so their parameters end up NULL.
            foreach (Match a in Argument.Matches(m.Groups[2].Value))
                arguments[a.Groups[1].Value] = Literal(a.Groups[2].Value, parameters);
            Call(m.Groups[1].Value, arguments, w, done);
        }

        /// <summary>
        /// Runs the stored body, its BEGIN and END taken off, with the arguments bound to the
        /// procedure's parameters; a parameter with no argument is NULL.
        /// </summary>
        public void Call(string name, Dictionary<string, object> arguments, BinaryWriter w, byte done)
        {
            name = name.Replace("[", "").Replace("]", "");
            name = name.Substring(name.LastIndexOf('.') + 1);
            object definition;
            using (var command = new SqliteCommand("SELECT definition FROM sys_procedures WHERE name = @name", connection))
            {
                command.Parameters.AddWithValue("@name", name);
                definition = command.ExecuteScalar();
            }
            if (definition == null) throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            Match m = CreateProcedure.Match((string)definition);
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (Match p in Regex.Matches(m.Groups[2].Value, @"@\w+"))
                parameters[p.Value] = arguments.TryGetValue(p.Value, out object value) ? value : null;
            Match body = Regex.Match(m.Groups[3].Value, @"^\s*BEGIN\b(.*)\bEND\W*$", Options);
            Run(body.Success ? body.Groups[1].Value : m.Groups[3].Value, parameters, w, done);
        }

        static object Literal(string text, Dictionary<string, object> parameters)
        {
            if (text.StartsWith("@")) return parameters.TryGetValue(text, out object value) ? value : null;
            if (text.EndsWith("'"))
            {
                int start = text.IndexOf('\'') + 1;
                return text.Substring(start, text.Length - start - 1).Replace("''", "'");
            }
            if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return null;
            return long.TryParse(text, out long number) ? number : double.Parse(text, CultureInfo.InvariantCulture);
        }

        void Sqlite(string sql, Dictionary<string, object> parameters, BinaryWriter w, byte done)
        {
            using (var command = new SqliteCommand(sql, connection))
            {
                foreach (var p in parameters) command.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var names = new string[reader.FieldCount];
                        var types = new byte[reader.FieldCount];
                        for (int i = 0; i < names.Length; i++)
                        {
                            names[i] = reader.GetName(i);
                            types[i] = TypeOf(reader.GetDataTypeName(i));
                        }
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[names.Length];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        TdsServer.Result(w, names, types, rows, done);
                    } while (reader.NextResult());
                }
            }
        }

        /// <summary>
        /// TDS type of a column from its declared SQLite type; a column with none (an expression)
        /// gets its value's storage class (INTEGER, REAL, TEXT or BLOB) from SQLite instead.
        /// </summary>
        static byte TypeOf(string declared)
        {
            string t = declared.ToUpperInvariant();
            if (t == "BIGINT" || t == "INTEGER") return 0x26;
            if (t.Contains("INT")) return 0x38;
            if (t == "BIT") return 0x68;
            if (t.Contains("DECIMAL") || t.Contains("NUMERIC") || t.Contains("MONEY")) return 0x6A;
            if (t.Contains("FLOAT") || t.Contains("REAL") || t.Contains("DOUBLE")) return 0x6D;
            if (t.Contains("DATE") || t.Contains("TIME")) return 0x6F;
            return 0xE7;
        }

        void Execute(string sql)
        {
            using (var command = new SqliteCommand(sql, connection)) command.ExecuteNonQuery();
        }

        public long Begin()
        {
            // SQLite cannot nest BEGIN inside an open transaction, so a second Begin fails here,
            // while SQL Server nests transactions and counts them.
            Execute("BEGIN");
            inTransaction = true;
            return ++descriptor;
        }

        public long End(bool commit)
        {
            Execute(commit ? "COMMIT" : "ROLLBACK");
            inTransaction = false;
            return descriptor;
        }

        public void Rollback()
        {
            if (inTransaction) End(false);
        }

        public void Dispose()
        {
            Rollback();
            connection.Dispose();
        }
    }
}
