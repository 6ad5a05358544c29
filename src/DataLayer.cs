/*
 * Wraps SQL Server access through ADO.NET. Each query method opens its own SqlConnection from
 * DataBaseInfo.ConnectionString(), runs a text command or stored procedure, and turns the result
 * into a DataTable, a single typed value, a list, a column dictionary or a success flag. Failures
 * do not propagate: they are written via WriteLog and stored in a field that ErrorMessage()
 * returns, and the method returns a fallback such as the caller's default, -1, false, null or a
 * partial list. The next call resets that field. The ExeCute overloads run inside transactions and
 * treat CommandTimeOut as a one-shot setting. GetDBType turns parameter type names into SqlDbType
 * values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace DepoSevk
{

    /// <summary>
    /// An instance keeps no open connection between calls. Its only state is the last error, the
    /// pending command timeout and the logging helper, so one instance can serve many calls in
    /// sequence.
    /// </summary>
    public class DataLayer : IDisposable
    {
        /// <summary>
        /// Static and set once, from the UI culture that is current when the type is first used. A
        /// later change of culture does not update it.
        /// </summary>
        public static string decimalSeperator = CultureInfo.CurrentUICulture.NumberFormat.NumberDecimalSeparator;
        /// <summary>
        /// Read only by the three ExeCute overloads, which reset it to 30 after reading it. A value
        /// set before one ExeCute call therefore affects only that call. TableFill and TableFillSP
        /// always use 300 seconds.
        /// </summary>
        public int CommandTimeOut = 30;

        Commander LG = new Commander();
        /// <summary>
        /// Holds the exception from the most recent failed call on this instance. Every query and
        /// execute method sets it to null on entry, so it describes only the last call.
        /// </summary>
        private Exception errorMessage = null;

        /// <summary>
        /// Check this after a call returns its fallback value. It is the only way to tell a real
        /// default from a failure, because no method rethrows.
        /// </summary>
        public Exception ErrorMessage()
        {
            return errorMessage;
        }

        /// <summary>
        /// Fills the caller's table from a raw SQL text. On any failure the caller's variable is
        /// set to null through ref, so callers must null-check TB and not only ErrorMessage().
        /// </summary>
        public void TableFill(ref DataTable TB, string Komut, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    connection.Open();
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        // A fixed 300-second timeout is used here, not CommandTimeOut, so that
                        // setting has no effect on TableFill.
                        command.CommandTimeout = 300;
                        SqlDataAdapter SDA = new SqlDataAdapter(command);
                        // Fill adds the result rows to the rows already in TB. A null TB throws
                        // inside the try, which leaves TB null and the error recorded.
                        SDA.Fill(TB);
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                errorMessage = SQLERR;
                // This replaces the caller's reference, not just the local one, because TB is
                // passed by ref. Any rows filled before the failure are dropped along with it.
                TB = null;
            }
            catch (Exception ERR)
            {
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                errorMessage = ERR;
                TB = null;
            }
        }

        /// <summary>
        /// Runs a stored procedure and fills TB with its result. A null or empty parameter list
        /// runs the procedure with no parameters. Failure handling matches TableFill: the error is
        /// logged and stored, and TB becomes null.
        /// </summary>
        public void TableFillSP(ref DataTable TB, string StoreProcedureName, List<DataBaseParametre> Parametreler, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    // The connection is never opened explicitly here: SqlDataAdapter.Fill opens a
                    // closed connection itself and closes it again when done.
                    using (SqlCommand command = new SqlCommand(StoreProcedureName, connection))
                    {
                        command.CommandTimeout = 300;
                        command.CommandType = CommandType.StoredProcedure;
                        if (Parametreler != null)
                        {
                            if (Parametreler.Count > 0)
                            {
                                foreach (DataBaseParametre parametre in Parametreler)
                                {
                                    // Size 0 is passed here, unlike the parameterised ExeCute,
                                    // which uses TypeSize. A type name that GetDBType does not
                                    // recognise becomes NVarChar.
                                    var Prm = new SqlParameter(parametre.ParametreName, GetDBType(parametre.ParametreType), 0);
                                    Prm.Value = parametre.ParametreValue;
                                    command.Parameters.Add(Prm);
                                }
                            }
                        }
                        SqlDataAdapter SDA = new SqlDataAdapter(command);
                        SDA.Fill(TB);
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                LG.WriteLog(NLog.LogLevel.Error, StoreProcedureName, SQLERR);
                errorMessage = SQLERR;
                TB = null;
            }
            catch (Exception ERR)
            {
                LG.WriteLog(NLog.LogLevel.Error, StoreProcedureName, ERR);
                errorMessage = ERR;
                TB = null;
            }
        }

        /// <summary>
        /// Runs the SEQUENS_VER procedure for the given table name and returns its scalar result as
        /// a long. A null table name is sent as an empty string. Any failure returns -1, so callers
        /// must treat -1 as "no value".
        /// </summary>
        public long GetSequences(string TabloAdi, DataBaseInfo DBI)
        {
            errorMessage = null;
            string CommandText = "EXEC SEQUENS_VER @TABLO=@TABLO, @KOD_PC=1212";
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(CommandText, connection))
                    {
                        command.Parameters.AddWithValue("@TABLO", TabloAdi ?? string.Empty);

                        connection.Open();
                        // If the procedure returns no rows, ExecuteScalar gives null and ToString
                        // throws. A non-numeric result makes long.Parse throw. Both reach the
                        // catch blocks and give -1.
                        return long.Parse(command.ExecuteScalar().ToString());
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, CommandText, SQLERR);
                return -1;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, CommandText, ERR);
                return -1;
            }
        }

        /// <summary>
        /// Opens and closes a connection without running any command. Returns true only if the open
        /// succeeds within the shortened timeout.
        /// </summary>
        public bool ConnectionTest(DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                // The timeout is appended to the end of the string, so it takes effect even if the
                // stored connection string already sets a Connect Timeout. A bad server then fails
                // in about 3 seconds instead of the default.
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString() + ";Connect Timeout=3;"))
                {
                    connection.Open();
                }
                return true;
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, "Connection test", SQLERR);
                return false;
            }
            catch (Exception ERR)
            {
                LG.WriteLog(NLog.LogLevel.Error, "Connection test", ERR);
                errorMessage = ERR;
                return false;
            }
        }

        /// <summary>
        /// Runs one non-query command in its own transaction and returns true after a commit. A
        /// SqlException raised by the command rolls the transaction back and returns false.
        /// </summary>
        public bool ExeCute(string Komut, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    connection.Open();
                    // BeginTransaction is called outside the inner try. A failure in Open or here
                    // is handled only by the outer catch, which has no transaction to roll back.
                    SqlTransaction sqlTransaction = connection.BeginTransaction();
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        try
                        {
                            command.Transaction = sqlTransaction;
                            command.CommandTimeout = CommandTimeOut;

                            // A custom CommandTimeOut applies to one ExeCute call only; it is
                            // reset to 30 once read.
                            if (CommandTimeOut != 30)
                            {
                                CommandTimeOut = 30;
                            }
                            command.ExecuteNonQuery();
                            sqlTransaction.Commit();
                            return true;
                        }
                        catch (SqlException SQLERR)
                        {
                            // Only SqlExceptions from executing or committing reach this rollback.
                            // Other exception types skip it and go to the outer catch.
                            sqlTransaction.Rollback();

                            errorMessage = SQLERR;
                            // The catalog and the full command text are logged at Info before the
                            // error entry, so the log shows which database the failing command ran
                            // against.
                            LG.WriteLog(NLog.LogLevel.Info, DBI.DatabaseCatalog());
                            LG.WriteLog(NLog.LogLevel.Info, Komut);
                            LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ERR)
            {
                // Also receives the SqlException from connection.Open, which lies outside the
                // inner try. This path still returns false.
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return false;

            }

        }

        /// <summary>
        /// Runs the statements in order on one connection and commits every 100 of them. The method
        /// is therefore not all-or-nothing across the whole list. An empty list just commits an
        /// empty transaction and returns true.
        /// </summary>
        public bool ExeCute(List<string> Komut, DataBaseInfo DBI)
        {
            int i = 0;
            errorMessage = null;
            string CMD = string.Empty;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand())
                    {
                        connection.Open();
                        SqlTransaction Tr = connection.BeginTransaction();
                        command.Connection = connection;
                        // The timeout is read once and applies to every statement in the list. It
                        // is then reset to 30 for later calls.
                        command.CommandTimeout = CommandTimeOut;
                        command.Transaction = Tr;
                        if (CommandTimeOut != 30)
                        {
                            CommandTimeOut = 30;
                        }

                        foreach (string Syz in Komut)
                        {
                            command.CommandText = Syz;
                            // CMD keeps the statement most recently started, so the log entry for
                            // a failure names the statement that threw.
                            CMD = Syz;
                            command.ExecuteNonQuery();
                            i++;
                            // The counter reaches 100 after every hundredth statement. For 250
                            // statements, commits happen after the 100th and the 200th, and the
                            // last 50 are committed below.
                            if (i > 99)
                            {
                                Tr.Commit();
                                Tr = connection.BeginTransaction();
                                command.Transaction = Tr;
                                i = 0;
                            }
                        }

                        // A statement that throws inside the loop does not reach this try. It goes
                        // to the outer catch, and batches already committed stay in the database
                        // while the open batch is not committed.
                        try
                        {
                            Tr.Commit();
                            return true;
                        }
                        catch (SqlException SQLERR)
                        {
                            Tr.Rollback();
                            LG.WriteLog(NLog.LogLevel.Error, CMD, SQLERR);
                            errorMessage = SQLERR;
                            return false;
                        }
                    }
                }
            }
            catch (Exception ERR)
            {
                // The failing statement is added to the message with no separator after the
                // prefix.
                LG.WriteLog(NLog.LogLevel.Error, "SQL Execute" + CMD, ERR);
                errorMessage = ERR;
                return false;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, parsed as a bool. It returns DefaultValue
        /// when there are no rows, when the value cannot be parsed, or when any error occurs.
        /// </summary>
        public bool GetBoolean(string Komut, bool DefaultValue, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            bool sonuc;
                            // The value is parsed from its text form. A bit column gives "True" or
                            // "False" and parses. An int 1 gives "1", and a NULL gives "", so both
                            // fall back to DefaultValue without setting errorMessage.
                            if (!bool.TryParse(DR.GetValue(0).ToString(), out sonuc))
                            {
                                sonuc = DefaultValue;
                            }

                            return sonuc;
                        }

                        return DefaultValue;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DefaultValue;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DefaultValue;
            }
        }


        /// <summary>
        /// Returns the first column of the first row as a DateTime, or DefaultValue when there are
        /// no rows or on any error.
        /// </summary>
        public DateTime GetDateTime(string Komut, DateTime DefaultValue, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            // GetDateTime does no conversion. A NULL or a value that is not a date
                            // throws, and the catch then returns DefaultValue and records the
                            // error.
                            return DR.GetDateTime(0);
                        }

                        return DefaultValue;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DefaultValue;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DefaultValue;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as a long, parsed from its text form. It
        /// returns DefaultValue when there are no rows, when parsing fails, or on error.
        /// </summary>
        public long GetInt64(string Komut, long DefaultValue, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection =
                    new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            long SONUC = 0;
                            // Parsing uses the default integer style, so "42" gives 42. A NULL
                            // (which reads as "") or a decimal such as "12.5" fails to parse and
                            // returns DefaultValue with no error recorded.
                            if (long.TryParse(DR[0].ToString(), out SONUC))
                            {
                                return SONUC;
                            }

                            return DefaultValue;
                        }

                        return DefaultValue;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DefaultValue;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DefaultValue;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as a decimal, or DefaultValue when there are
        /// no rows or on any error.
        /// </summary>
        public decimal GetDecimal(string Komut, decimal DefaultValue, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            // GetDecimal requires a decimal column and does no conversion. An int
                            // column or a NULL throws, and the catch returns DefaultValue with the
                            // error recorded.
                            return DR.GetDecimal(0);
                        }

                        return DefaultValue;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DefaultValue;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DefaultValue;
            }
        }

        /// <summary>
        /// Returns the first column of the first row as a string, or DefaultValue when there are no
        /// rows or on error.
        /// </summary>
        public string GetString(string Komut, string DefaultValue, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            // A NULL or a column that is not a string throws here, and the catch
                            // returns DefaultValue with errorMessage set.
                            return DR.GetString(0);
                        }

                        return DefaultValue;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DefaultValue;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DefaultValue;
            }
        }

        /// <summary>
        /// Returns the column names of the query's result as a comma-separated list. Row values are
        /// ignored. If the query returns no rows, DefaultValue is returned even though the columns
        /// exist.
        /// </summary>
        public string GetColumnList(string Komut, string DefaultValue, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            string Sonuc = string.Empty;
                            if (DR.FieldCount > 0)
                            {
                                for (int i = 0; i < DR.FieldCount; i++)
                                {
                                    // Each name is followed by a comma, and the trailing comma is
                                    // trimmed afterwards. For SELECT A, B the string builds up as
                                    // "A,B," and the method returns "A,B".
                                    Sonuc += DR.GetName(i) + ",";
                                }
                            }

                            return Sonuc.TrimEnd(',');
                        }

                        return DefaultValue;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DefaultValue;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DefaultValue;
            }
        }

        /// <summary>
        /// Collects the first column of every row as an object. NULL values are added as
        /// DBNull.Value, not null.
        /// </summary>
        public List<object> GetList(string Komut, DataBaseInfo DBI)
        {
            errorMessage = null;
            List<object> DATAS = new List<object>();
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            DATAS.Add(DR[0]);
                        }

                        return DATAS;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                // The list is returned on failure too, holding any rows read before the error. An
                // empty list does not by itself show that no error occurred.
                return DATAS;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DATAS;
            }
        }

        /// <summary>
        /// Turns each row into an erpItem from its first two columns. The query must return at
        /// least two columns, the first one numeric.
        /// </summary>
        public List<erpItem> GetErpItemList(string Komut, DataBaseInfo DBI)
        {
            errorMessage = null;
            List<erpItem> DATAS = new List<erpItem>();
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            // Convert.ToInt64 throws on NULL or non-numeric text, and DR[1] throws
                            // if there is no second column. Either way the catch returns the items
                            // built so far.
                            DATAS.Add(new erpItem() { ID = Convert.ToInt64(DR[0]), AD = DR[1].ToString() });
                        }

                        return DATAS;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return DATAS;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return DATAS;
            }
        }

        /// <summary>
        /// Runs one command with typed parameters in its own transaction. Rollback, logging and the
        /// one-shot timeout behave as in the single-command ExeCute.
        /// </summary>
        public bool ExeCute(string Komut, List<DataBaseParametre> Parametreler, DataBaseInfo DBI)
        {
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    connection.Open();
                    SqlTransaction sqlTransaction = connection.BeginTransaction();
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        // Parametreler must not be null here. A null list throws, which the outer
                        // catch turns into false.
                        if (Parametreler.Count > 0)
                        {
                            foreach (DataBaseParametre parametre in Parametreler)
                            {
                                // Each parameter gets its declared size from TypeSize, and its
                                // type from the name through GetDBType.
                                var Prm = new SqlParameter(parametre.ParametreName, GetDBType(parametre.ParametreType),
                                    parametre.TypeSize)
                                {
                                    Value = parametre.ParametreValue
                                };
                                command.Parameters.Add(Prm);
                            }
                        }
                        try
                        {
                            command.Transaction = sqlTransaction;
                            command.CommandTimeout = CommandTimeOut;

                            if (CommandTimeOut != 30)
                            {
                                CommandTimeOut = 30;
                            }

                            command.ExecuteNonQuery();
                            sqlTransaction.Commit();
                            return true;
                        }
                        catch (SqlException SQLERR)
                        {
                            sqlTransaction.Rollback();

                            errorMessage = SQLERR;
                            LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return false;
            }
        }

        /// <summary>
        /// Looks up an SqlDbType whose enum name matches typeName, ignoring case. Unknown names
        /// fall back to NVarChar. A null typeName throws inside the caller's try.
        /// </summary>
        public SqlDbType GetDBType(string typeName)
        {
            foreach (SqlDbType dbType in Enum.GetValues(typeof(SqlDbType)))
            {
                // Both sides are upper-cased, so "int", "Int" and "INT" all match SqlDbType.Int. A
                // name such as "integer" matches nothing and returns NVarChar.
                if (dbType.ToString().ToUpperInvariant() == typeName.ToUpperInvariant())
                {
                    return dbType;
                }
            }

            return SqlDbType.NVarChar;
        }

        /// <summary>
        /// Returns the first row as a dictionary keyed by column name. It returns null when there
        /// are no rows or on any error, so callers must null-check the result.
        /// </summary>
        public Dictionary<string, object> GetStringReader(string Komut, DataBaseInfo DBI)
        {
            var dr = new Dictionary<string, object>();
            errorMessage = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DBI.ConnectionString()))
                {
                    using (SqlCommand command = new SqlCommand(Komut, connection))
                    {
                        connection.Open();
                        SqlDataReader DR = command.ExecuteReader();
                        while (DR.Read())
                        {
                            for (int i = 0; i < DR.FieldCount; i++)
                            {
                                // Add throws if two columns share a name, for example two
                                // unaliased columns with the same name from a join. The catch then
                                // returns null and records the error.
                                dr.Add(DR.GetName(i), DR.GetValue(i));
                            }
                            return dr;
                        }

                        return null;
                    }
                }
            }
            catch (SqlException SQLERR)
            {
                errorMessage = SQLERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, SQLERR);
                return null;
            }
            catch (Exception ERR)
            {
                errorMessage = ERR;
                LG.WriteLog(NLog.LogLevel.Error, Komut, ERR);
                return null;
            }
        }

        /// <summary>
        /// Reads the file at the given path and encodes its bytes as base64.
        /// </summary>
        public string ImageFiletoBase64String(string image)
        {
            // This call is outside any try and does not touch errorMessage. A missing or
            // unreadable file throws straight to the caller.
            return Convert.ToBase64String(System.IO.File.ReadAllBytes(image));
        }

        #region IDisposable Support

        /// <summary>
        /// Only drops the field references, since no connection outlives a single method call.
        /// </summary>
        public void Dispose()
        {
            LG = null;
            errorMessage = null;
        }

        #endregion IDisposable Support
    }

    /// <summary>
    /// Holds one ID and name pair read by GetErpItemList.
    /// </summary>
    public class erpItem
    {
        public Int64 ID { get; set; }
        public string AD { get; set; }
        /// <summary>
        /// Returns AD, so converting an item to a string shows its name rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return AD;
        }
    }

}
