using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Oblelor;

namespace WebSite {
    public static class Sql {
        #region CloneDb

        /// <summary>
        /// Clones a database by backing it up to a temporary file and restoring it under the new
        /// name, with its data and log files moved beside the source's data file.
        /// </summary>
        public static void CloneDb(string source, string destination) {
            // récupére id depuis le nom de la bd
            var id    = DbNullToInt(ExecuteScalar("SELECT top 1 DB_ID() AS [Database ID]", source));
            if (id<=0) {
                throw new OblelorException("Cannot find Id of the database " + source);
            }
            
            // récuére le nom dop fichier mdf depuis l'ID
            var mdfname = DbNullToString(ExecuteScalar($"SELECT name FROM sys.master_files where database_id = {id} and file_id =1", "Master"));
            if (string.IsNullOrWhiteSpace(mdfname))
            {
                throw new OblelorException("Cannot find name of the database " + source);
            }
            
            // récuére le chemin complet du nom du fichier mdf depuis l'ID
            var filename = DbNullToString(ExecuteScalar($"SELECT physical_name FROM sys.master_files where database_id = {id} and file_id =1", "Master"));
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new OblelorException("Cannot find filename of the database " + source);
            }

            // The clone's .mdf and .ldf go in the same folder as the source's primary data file,
            // named after the destination.
            var path       = Path.GetDirectoryName(filename);
            var mdfdest    = path +"\\"+destination+".mdf";
            var logdest    = path +"\\"+destination+".ldf";
            var folderTemp = @"c:\tmp\";
            Pos.Shared.Util.CreateFolderIfNeeded(folderTemp);    
            // The backup file is named after the source, so two clones of the same source at once
            // would share one file.
            var bakfile = folderTemp+ source + ".bak";
            
            // Names go through QuoteName and paths through QuoteLiteral because neither statement
            // can take parameters; the 500-second timeout allows for large databases.
            ExectSql($"backup database " + QuoteName(source) + " to disk='"+QuoteLiteral(bakfile)+"'", null, 500);
            // The log file's logical name is taken to be the data file's name plus "_log"; if the
            // source uses another log name the restore fails.
            ExectSql($"restore database " + QuoteName(destination) + $" from disk='" + QuoteLiteral(bakfile) +$"'\r\n"+
                     $"WITH move '"+QuoteLiteral(mdfname)+"' to  '"+QuoteLiteral(mdfdest)+"',\r\n move '"+QuoteLiteral(mdfname)+$"_log' to  '" + QuoteLiteral(logdest) + $"'\r\n", null, 500);

            // The backup is only deleted when both statements succeed; an exception leaves it in
            // the temp folder.
            File.Delete(bakfile);

        }

        #endregion
        #region Create and delete database

        /// <summary>
        /// Existence is tested by trying to switch to the database, so any error, including a
        /// permissions or connection error, reads as "does not exist".
        /// </summary>
        public static bool IsDatabaseExist(string databaseName) {
            try {
                ExectSql("use " + QuoteName(databaseName));
                return true;
            }
            catch(Exception) {
                return false;
            }
        }

        public static void CreateDatabase(string databaseName) {
            if (string.IsNullOrWhiteSpace(databaseName)) {
                throw new OblelorException("Cannot create database with out a name");
            }

            ExectSql("create database " + QuoteName(databaseName));
        }

        public static void DropDatabase(string databaseName) {
            if (string.IsNullOrWhiteSpace(databaseName)) {
                throw new OblelorException("Cannot drop database with out a name");
            }

            ExectSql("drop database " + QuoteName(databaseName));
        }

        /// <summary>
        /// Brackets the identifier and doubles any closing bracket, so a name like a]b becomes
        /// [a]]b].
        /// </summary>
        private static string QuoteName(string name) {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted T-SQL literal; it does not add the
        /// surrounding quotes.
        /// </summary>
        private static string QuoteLiteral(string value) {
            return (value ?? "").Replace("'", "''");
        }

        #endregion

        /// <summary>
        /// A rowversion comes back as 8 big-endian bytes; reversing them lets BitConverter read
        /// them as little-endian. The reverse changes the caller's array in place.
        /// </summary>
        public static long ReadTs(object value) {
            if (value.GetType() == typeof(byte[])) {
                var tab = (byte[])value;
                Array.Reverse(tab);
                return BitConverter.ToInt64(tab, 0);
            }

            return (long)value;
        }

        /// <summary>
        /// Strips spaces, brackets and percent signs rather than escaping them, so the result can
        /// differ from the input.
        /// </summary>
        public static string SqlSafe(string input) {
            if (input == null) {
                return null;
            }
            return input.Replace(" ", "").Replace("[", "").Replace("]", "").Replace("%", "");
        }

        #region Connection

        private static string _sqlConnectionString;
        /// <summary>
        /// Read once from the "SqlServer" connection string and cached; if it is missing, it is
        /// logged and null is returned, so the lookup is retried on the next access.
        /// </summary>
        public static string  SqlConnectionString {
            get {
                if (_sqlConnectionString == null) {
                    var con = ConfigurationManager.ConnectionStrings["SqlServer"];
                    if (con == null) {
                        ExceptionLog.Log("No connection string found");
                    } else {
                        _sqlConnectionString = con.ConnectionString;    
                    }
                }
                
                return _sqlConnectionString;
            }
            set {
                _sqlConnectionString = value;
            }
        }

        public static SqlConnection GetConnection(string databaseName = null) {
            if (string.IsNullOrWhiteSpace(SqlConnectionString)) {
                throw new OblelorException("Sql Connection string is not defined");
            }

            var cn = new SqlConnection(SqlConnectionString);
            cn.Open();

            if (databaseName != null) {
                // The database is switched only after the connection opens; without a name the
                // connection string's default database is used.
                cn.ChangeDatabase(databaseName);
            }

            return cn;
        }

        /// <summary>
        /// Reads the Initial Catalog of the connection string without opening a connection.
        /// </summary>
        public static string DatabaseName {
            get {
                using (var cn = new SqlConnection(SqlConnectionString)) {
                    return cn.Database;
                }
            }
        }


        public static SqlConnection GetConnectionAsync() {
            // Mono's SqlClient refuses the Async keyword at Open; BeginExecuteNonQuery works without it.
            var cn = new SqlConnection(SqlConnectionString);
            cn.Open();
            return cn;
        }

        /// <summary>
        /// Callback for BeginExecuteNonQuery: it ends the command and closes the connection, and it
        /// swallows every error, so failures of async commands are never reported.
        /// </summary>
        private static void AsyncCloseConnection(IAsyncResult result) {
            try {
                SqlCommand command = (SqlCommand)result.AsyncState;
                if (command.Connection != null && command.Connection.State == ConnectionState.Open) {
                    command.EndExecuteNonQuery(result);
                }

                if (command.Connection != null) {
                    command.Connection.Close();
                }
            }
            catch {
                /* ignore */
            }
        }

        /// <summary>
        /// Fire-and-forget: the command runs in the background and its connection is closed by
        /// AsyncCloseConnection.
        /// </summary>
        public static void ExecuteNonQueryAsync(SqlCommand cm) {
            if (cm.Connection == null) {
                cm.Connection = GetConnectionAsync();
            }

            cm.BeginExecuteNonQuery(AsyncCloseConnection, cm);
        }

        #endregion

        #region toDbNull

        /// <summary>
        /// DateTime.MinValue is the "no date" marker and is stored as NULL.
        /// </summary>
        public static object ToDbNull(DateTime dt) {
            if (dt == DateTime.MinValue) {
                return DBNull.Value;
            }

            return dt;
        }

        public static object ToDbNull(DateTime? dt) {
            if (dt == null || dt == DateTime.MinValue) {
                return DBNull.Value;
            }

            return dt;
        }


        /// <summary>
        /// Zero is stored as NULL, so a real zero cannot be saved through this overload.
        /// </summary>
        public static object ToDbNull(int value) {
            if (value == 0) {
                return DBNull.Value;
            }

            return value;
        }

        /// <summary>
        /// Null, empty and the literal text "NULL" become NULL; longer values are cut, e.g.
        /// "abcdef" with maxLength 3 becomes "abc".
        /// </summary>
        public static object ToDbNull(string value, int maxLength = int.MaxValue) {
            if (string.IsNullOrEmpty(value) || value == "NULL") {
                return DBNull.Value;
            }

            if (value.Length > maxLength) {
                value = value.Substring(0, maxLength);
            }

            return value;
        }

        public static object ToString(string value, int maxLength = int.MaxValue) {
            if (string.IsNullOrEmpty(value)) {
                return "";
            }

            if (value.Length > maxLength) {
                value = value.Substring(0, maxLength);
            }

            return value;
        }


        public static object ToDbNull(decimal? value) {
            if (value == null) {
                return DBNull.Value;
            }

            return value;
        }

        /// <summary>
        /// A decimal zero becomes NULL; use the nullable overload to store an actual 0.
        /// </summary>
        public static object ToDbNull(decimal value) {
            if (value == decimal.Zero) {
                return DBNull.Value;
            }

            return value;
        }


        public static object ToDbNull(Guid idTemporary) {
            if (idTemporary == Guid.Empty) {
                return DBNull.Value;
            }

            return idTemporary;
        }


        #endregion

        #region DbNullTo.....

        /// <summary>
        /// Null and DBNull read as 0; fractional values are truncated toward zero, e.g. 2.9 gives
        /// 2; other types go through int.Parse on their text.
        /// </summary>
        public static int DbNullToInt(object value) {
            if (value == null || value == DBNull.Value) {
                return 0;
            }
            var type = value.GetType();
            if (type==typeof(int)) {
                return (int)value;
            }
            if (type == typeof(double)) {
                return (int)(double)value;
            }
            if (type == typeof(decimal)) {
                return (int)(decimal)value;
            }
            if (type == typeof(short)) {
                return (short)value;
            }
            if (type == typeof(byte)) {
                return (byte)value;
            }
            if (type == typeof(UInt64)) {
                // Values above int.MaxValue wrap around in the default unchecked context instead
                // of throwing.
                return (int)(UInt64)value;
            }
            #pragma warning disable SCS0027
            return int.Parse(value.ToString());
            #pragma warning restore SCS0027

        }

        public static long DbNullToInt64(object value) {
            if (value == null || value == DBNull.Value) {
                return 0;
            }

            if (value is decimal decimalValue) {
                return (long)decimalValue; 
            }

            if (value is int intValue) {
                return intValue;
            }
            
            if (value is UInt64 uint64Value) {
                return (long)uint64Value;
            }

            // Any type not handled above must already be a boxed long or the unbox throws.
            return (long)value;
        }

        public static short DbNullToInt16(object value) {
            if (value == DBNull.Value) {
                return 0;
            }

            if (value is byte byteValue) { return byteValue; };
            return  (short)value;
        }


        public static DateTime DbNullToDateTime(object value) {
            if (value == DBNull.Value || value == null) {
                return DateTime.MinValue;
            }

            return (DateTime)value;
        }

        public static char DbNullToChar(object value) {
            if (value == DBNull.Value) {
                return ' ';
            }

            var str = (string)value;
            if (str.Length < 1) {
                return ' ';
            }

            return str[0];
        }

        public static char? DbNullToCharNullable(object value) {
            if (value == DBNull.Value) {
                return null;
            }

            var str = (string)value;
            if (str.Length == 0) {
                return null;
            }

            return str[0];
        }


        public static string DbNullToString(object value) {
            // Null, DBNull and blank text all come back as null; a non-string value throws on the
            // cast.
            if (value == DBNull.Value || string.IsNullOrWhiteSpace((string)value)) {
                return null;
            }

            return (string)value;
        }

        public static bool DbNullToBool(object value) {
            if (value == DBNull.Value || value == null) {
                return false;
            }

            return (bool)value;
        }

        public static decimal DbNullToDecimal(object value) {
            if (value == DBNull.Value) {
                return decimal.Zero;
            }

            return Convert.ToDecimal(value);
        }

        public static double DbNullToDouble(object value) {
            if (value == DBNull.Value) {
                return 0;
            }

            return Convert.ToDouble(value);
        }

        public static decimal? DbNullToDecimalNull(object value) {
            if (value == DBNull.Value) {
                return null;
            }

            return Convert.ToDecimal(value);
        }



        public static Guid DbNullToGuid(object value) {
            if (value == DBNull.Value || value == null) {
                return Guid.Empty;
            }

            return (Guid)value;
        }

        public static TimeSpan DbNullToTimeSpan(object value) {
            if (value == DBNull.Value) {
                return TimeSpan.Zero;
            }

            return (TimeSpan)value;
        }

        public static byte[] DbNullToBytes(object value) {
            if (value == DBNull.Value || value == null) {
                return null;
            }

            return (byte[])value;
        }



        #endregion DbNullTo.....
        #region Execute

        public static int ExectSql(string query, string database=null, int timeout=30) {
            using (SqlConnection cn = GetConnection(database)) {
                using (SqlCommand cm = new SqlCommand(query, cn)) {
                    cm.CommandTimeout = timeout;
                    return cm.ExecuteNonQuery();
                }
            }
        }

        public static int ExectSqlDontCare(string query, string database = null)
        {
            try {
                return ExectSql(query, database);
            }
            catch (Exception) {
                return 0;
            }
        }

        public static object ExectScalar(string query, params object[] args) {
            using (SqlConnection cn = GetConnection()) {
                // The query is built with string.Format, so literal braces in the SQL must be
                // doubled.
                using (SqlCommand cm = new SqlCommand(string.Format(query, args), cn)) {
                    return cm.ExecuteScalar();
                }
            }
        }

        public static object ExecuteScalar(string query, string database) {
            using (SqlConnection cn = GetConnection(database)) {
                using (SqlCommand cm = new SqlCommand(query, cn)) {
                    return cm.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Splits a script on lines holding only GO, the batch separator SQL Server tools use, and
        /// runs each non-empty batch on its own; a failure stops the rest and reports the failing
        /// batch.
        /// </summary>
        public static void ExecuteFile(string filename, string database) {
            var fileContents = File.ReadAllText(filename);
            var goSplitter    = new Regex("^\\s*GO\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            var queries      = goSplitter.Split(fileContents);
            foreach (var query in queries) {
                if (query.Trim() != "") {
                    try {
                        Sql.ExectSql(query, database);
                    }
                    catch (Exception ex) {
                        throw new OblelorException("Erreur SQL "+ ex.Message + " " + query); 
                    }
                }
            }
        }

        public static void AddParameter(this IDbCommand command, string name, object value)
        {
            var p = command.CreateParameter();
            p.ParameterName = name;
            p.Value         = value;
            command.Parameters.Add(p);
        }

        public static IDbCommand CreateCommand(this IDbConnection cn, string commandText)
        {
            IDbCommand command = cn.CreateCommand();
            command.CommandText = commandText;
            return command;
        }
        #endregion
    }
}
