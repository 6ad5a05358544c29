/*
 * Keeps SQL Server connection details in two forms: a full connection string and its separate
 * parts. The five-part constructor builds the string from the parts with
 * SqlConnectionStringBuilder. The string constructor, ConnectionStringChange and ConfigParamSet
 * store a string and split it back into parts through ConnectionStringParse. The public part
 * fields can be changed directly, but connectionString only follows such changes if
 * ConnectionStringBuild's result is stored again. The accessor methods just return the current
 * fields.
 */
using System.Data.SqlClient;
using System.Globalization;

namespace DepoSevk
{
    public class DataBaseInfo
    {
        private string name { get; set; }
        public string hostName;
        public string userId;
        public string password;
        public string catalogName;
        public string connectionString;
        public bool IntegratedSecurity;

        /// <summary>
        /// Uppercasing with a fixed English culture keeps keyword matching stable on machines whose
        /// culture maps i to a dotted capital, which would make "Initial Catalog" miss "INITIAL
        /// CATALOG".
        /// </summary>
        private CultureInfo cultureInfo = new CultureInfo("EN");

        public DataBaseInfo()
        {
        }

        /// <summary>
        /// IntegratedSecurity is still false here, so the built string uses a SQL login.
        /// </summary>
        public DataBaseInfo(string name, string hostName, string userId, string password, string catalogName)
        {
            this.name = name;
            this.hostName = hostName;
            this.userId = userId;
            this.password = password;
            this.catalogName = catalogName;
            this.connectionString = ConnectionStringBuild();
        }

        public DataBaseInfo(string name, string connectionString)
        {
            this.name = name;
            this.connectionString = connectionString;
            ConnectionStringParse();
        }

        public string ConnectionStringBuild()
        {
            SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
            sqlConnectionStringBuilder.DataSource = hostName;
            sqlConnectionStringBuilder.UserID = userId;
            sqlConnectionStringBuilder.Password = password;
            sqlConnectionStringBuilder.InitialCatalog = catalogName;
            sqlConnectionStringBuilder.IntegratedSecurity = IntegratedSecurity;
            // MultipleActiveResultSets is written as false into every built string.
            sqlConnectionStringBuilder.MultipleActiveResultSets = false;
            return sqlConnectionStringBuilder.ConnectionString;
        }

        public void ConnectionStringChange(string connectionString)
        {
            this.connectionString = connectionString;
            ConnectionStringParse();
        }

        /// <summary>
        /// Parts are cleared first, so a key missing from the string leaves that part empty instead
        /// of keeping the old value.
        /// </summary>
        public void ConnectionStringParse()
        {
            // A string that is empty or only whitespace clears all parts and returns before any
            // splitting.
            if (connectionString.Trim().Equals(string.Empty))
            {
                hostName = "";
                userId = "";
                password = "";
                catalogName = "";
                IntegratedSecurity = false;
                if (name == null) name = "";
                return;
            }

            hostName = "";
            userId = "";
            password = "";
            catalogName = "";
            IntegratedSecurity = false;
            if (name == null) name = "";
            string[] cntrArr = this.connectionString.Split(';');

            if (cntrArr.Length > 0)
            {
                foreach (string section in cntrArr)
                {
                    // A section matches when its uppercased text contains the keyword anywhere, so
                    // " Data Source=srv01" sets hostName to "srv01". The value is element 1 of the
                    // split on '=', and it is not trimmed.
                    if (section.ToUpper(cultureInfo).Contains("DATA SOURCE"))
                    {
                        string[] dataSourceSplit = section.Split('=');
                        if (dataSourceSplit.Length > 1) hostName = dataSourceSplit[1];
                    }
                    if (section.ToUpper(cultureInfo).Contains("INITIAL CATALOG"))
                    {
                        string[] dataBaseSplit = section.Split('=');
                        if (dataBaseSplit.Length > 1) catalogName = dataBaseSplit[1];
                    }
                    if (section.ToUpper(cultureInfo).Contains("INTEGRATED SECURITY"))
                    {
                        string[] issplit = section.Split('=');
                        // Only a value of "true", in any case and with surrounding spaces ignored,
                        // turns this on; any other value leaves it false.
                        if (issplit.Length > 1 && issplit[1].Trim().ToUpper(cultureInfo).Equals("TRUE")) this.IntegratedSecurity = true;
                    }
                    if (section.ToUpper(cultureInfo).Contains("USER ID"))
                    {
                        string[] userIdSplit = section.Split('=');
                        if (userIdSplit.Length > 1) userId = userIdSplit[1];
                    }
                    if (section.ToUpper(cultureInfo).Contains("PASSWORD"))
                    {
                        string[] passwordSplit = section.Split('=');
                        if (passwordSplit.Length > 1) password = passwordSplit[1];
                    }
                }
            }
        }

        /// <summary>
        /// Does the same work as the two-argument constructor, but on an existing instance, so it
        /// replaces the name as well as the connection details.
        /// </summary>
        public void ConfigParamSet(string name, string connectionString)
        {
            this.name = name;
            this.connectionString = connectionString;
            ConnectionStringParse();
        }

        public string HostName()
        {
            return hostName;
        }

        public string UserId()
        {
            return userId;
        }

        public string Password()
        {
            return password;
        }

        public string DatabaseCatalog()
        {
            return catalogName;
        }

        public string ConnectionString()
        {
            return connectionString;
        }

        public string Name()
        {
            return this.name;
        }

        public void SetName(string newName)
        {
            this.name = newName;
        }
    }
}
