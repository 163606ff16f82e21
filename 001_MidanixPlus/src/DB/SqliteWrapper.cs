/*
 * Wraps one SQLiteConnection to a single table whose name and column list are fixed at
 * construction. The constructor opens the connection, sets a pass phrase from the security service
 * when a key is given, and creates the table if a COUNT(*) query on it fails. Each public method
 * then runs one statement built with string.Format from a fixed template inside its own
 * transaction, logging errors and returning false or null. Callers pass SQL fragments as text and
 * must quote their values; only RemoveRowDataFromTable escapes its own value. Dispose closes the
 * connection and drops it.
 */
using System;
using System.Data.SQLite;
using System.IO;

using CommonServiceLocator;
using Midanix.Plus.Security;

namespace Midanix.Plus.DB
{
    internal class SqliteWrapper:IDisposable
    {
        #region static members
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared instance given out when isSingleton is true; it is built with the first caller's
        /// arguments, and later singleton requests get it unchanged even if they name another file
        /// or table.
        /// </summary>
        private static SqliteWrapper _defaultSQLiteDatabaseHelper = null;

        /// <summary>
        /// Returns null if the file cannot be found or created. A returned instance may still lack
        /// an open connection, because the constructor logs its own errors instead of throwing.
        /// </summary>
        public static SqliteWrapper GetInstance(string databaseFileFullPath,string tableName,string tableRowStructure,string passwordkey=null,bool isSingleton=false)
        {
            SqliteWrapper instance = null;
            try
            {
                if (_IsValidDatabaseFileFullPath(databaseFileFullPath))
                {
                    if (isSingleton)
                    {
                        if (_defaultSQLiteDatabaseHelper == null)
                        {
                            _defaultSQLiteDatabaseHelper = new SqliteWrapper(databaseFileFullPath, tableName, tableRowStructure, passwordkey);
                        }
                        instance = _defaultSQLiteDatabaseHelper;
                    }
                    else
                    {
                        instance = new SqliteWrapper(databaseFileFullPath, tableName, tableRowStructure, passwordkey);
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite GetInstance Failed.");
            }
            return instance;
        }

        /// <summary>
        /// Creates an empty file when none exists and then reports true; it gives false only when
        /// that creation throws, for example when the folder does not exist.
        /// </summary>
        private static bool _IsValidDatabaseFileFullPath(string databaseFileFullPath)
        {
            bool isValidDatabaseFile = false;
            try
            {
                if (!File.Exists(databaseFileFullPath))
                {
                    var fs = File.Create(databaseFileFullPath);
                    isValidDatabaseFile = fs != null;
                    fs.Close();
                }
                isValidDatabaseFile = true;

            }
            catch (Exception ex)
            {
                isValidDatabaseFile = false;
                Logger.Error(ex, "SQLite _IsValidDatabaseFileFullPath Failed.");
            }
            return isValidDatabaseFile;
        }

        /// <summary>
        /// Filled with the database path; no other connection options are set here.
        /// </summary>
        private static string _FormattedConnectionString
        {
            get 
            { 
                return "DATA SOURCE={0}"; 
            }
        }

        private static string _FormattedGetRowCountFromTableCommand
        {
            get 
            { 
                return "SELECT COUNT(*) FROM {0}"; 
            }
        }

        private static string _FormattedCreateTableCommand
        {
            get 
            { 
                return "CREATE TABLE {0}({1})"; 
            }
        }

        private static string _FormattedAddDataToTableCommand
        { 
            get 
            { 
                return "INSERT INTO {0} VALUES({1})"; 
            }
        }

        /// <summary>
        /// The column name is inserted as it is and the value inside single quotes, so the value
        /// must have its quotes doubled first.
        /// </summary>
        private static string _FormattedDeleteDataFromTableCommand
        {
            get
            {
                return "DELETE FROM {0} WHERE {1}='{2}'";
            }
        }

        /// <summary>
        /// Used only by RemoveAllDataFromTable, which re-creates the table right after.
        /// </summary>
        private static string _FormattedDropTableCommand
        {
            get
            {
                return "DROP TABLE {0}";
            }
        }

        /// <summary>
        /// The condition follows a space and may be empty, which leaves a plain SELECT * FROM
        /// table.
        /// </summary>
        private static string _FormattedQueryDataFromTableCommand
        { 
            get 
            { 
                return "SELECT * FROM {0} {1}"; 
            }
        }
        #endregion

        #region Lifecycle
        public SqliteWrapper(string databaseFileFullPath, string tableName, string tableRowStructure, string passwordkey)
        {
            _Initialize(databaseFileFullPath, tableName, tableRowStructure, passwordkey);
        }

        public void Dispose()
        {
            _Cleanup();
        }
        #endregion

        #region Public members
        /// <summary>
        /// queryCondition is inserted as raw SQL. The reader is returned open for the caller to
        /// read and dispose; on any error null is returned.
        /// </summary>
        public SQLiteDataReader QueryDataFromTable(string queryCondition)
        {
            SQLiteDataReader reader = null;
            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedQueryDataFromTableCommand, _TableName, queryCondition);
                        reader = command.ExecuteReader();
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                reader = null;
                Logger.Error(ex, "SQLite QueryDataFromTable Failed.");
            }

            return reader;
        }

        /// <summary>
        /// rowData becomes the text inside VALUES(...) as given, so it must hold one already quoted
        /// value per column in column order. True once the insert commits; a constraint error, such
        /// as NULL in a NOT NULL column, gives false.
        /// </summary>
        public bool AddRowDataToTable(string rowData)
        {
            bool isSuccess = false;
            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedAddDataToTableCommand, _TableName, rowData);
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite AddRowDataToTable Failed.");
            }
            return isSuccess;
        }

        /// <summary>
        /// Doubles single quotes in the value before quoting it, so O'Neil is matched as 'O''Neil';
        /// the column name is not escaped. True means the statement ran, even if no row matched.
        /// </summary>
        public bool RemoveRowDataFromTable(string columnName, string columnData)
        {
            bool isSuccess = false;
            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        string escapedColumnData = columnData == null ? null : columnData.Replace("'", "''");
                        command.CommandText = string.Format(_FormattedDeleteDataFromTableCommand, _TableName, columnName, escapedColumnData);
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite RemoveRowDataFromTable Failed.");
            }
            return isSuccess;
        }

        /// <summary>
        /// Empties the table by dropping it and creating it again from the stored column list, in
        /// one transaction on one command. The result is the existence check made after the
        /// re-create.
        /// </summary>
        public bool RemoveAllDataFromTable()
        {
            bool isSuccess = false;
            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedDropTableCommand, _TableName);
                        command.ExecuteNonQuery();
                        isSuccess = _CreateTableIfNotAvailable(command);
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite RemoveAllDataFromTable Failed.");
            }
            return isSuccess;
        }

        /// <summary>
        /// Counts all rows with COUNT(*) and compares with zero; a missing table or closed
        /// connection gives false.
        /// </summary>
        public bool HasRowsInTable()
        {
            bool HasRows = false;
            try
            {
                using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(_Connection))
                    {
                        command.CommandText = string.Format(_FormattedGetRowCountFromTableCommand, _TableName);
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader != null && reader.Read())
                            {
                                HasRows = reader.GetInt32(0) > 0;
                            }
                        }
                    }
                    transaction.Commit();
                }

            }
            catch (Exception ex)
            {
                HasRows = false;
                Logger.Error(ex, "SQLite HasRowsInTable Failed.");
            }
            return HasRows;
        }
        #endregion

        #region Private members
        public string _DatabaseFileFullPath { get; set; }
        public string _TableName { get; set; }
        public string _TableRowStructrue { get; set; }
        /// <summary>
        /// Passed to the security service to get the pass phrase; null or empty means the
        /// connection gets no password.
        /// </summary>
        private string _PasswordKey;





        private SQLiteConnection _Connection { get; set; }

        /// <summary>
        /// Stores the settings first because _PrepareDatabase reads them. Its bool result is not
        /// kept, so a failed open shows only in the log and in later calls failing.
        /// </summary>
        private void _Initialize(string databaseFileFullPath, string tableName, string tableRowStructure, string passwordkey)
        {
            try
            {
                _DatabaseFileFullPath = databaseFileFullPath;
                _TableName = tableName;
                _TableRowStructrue = tableRowStructure;
                _PasswordKey = passwordkey;
                _PrepareDatabase();
               
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite _Initialize Failed.");
            }
        }

        private void _Cleanup()
        {
            try
            {
                _ReleaseDatabase();

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite _Cleanup Failed.");
            }
        }

        /// <summary>
        /// SetPassword comes before Open because the pass phrase is needed when the file is opened.
        /// The table check and create then run in one transaction on the new connection.
        /// </summary>
        private bool _PrepareDatabase()
        {
            bool isSuccess = false;
            lock (this)
            {
                try
                {
                    _Connection = new SQLiteConnection(string.Format(_FormattedConnectionString, _DatabaseFileFullPath));
                    if (string.IsNullOrEmpty(_PasswordKey) == false)
                    {
                        _Connection.SetPassword(ServiceLocator.Current.GetInstance<SecureManager>().GetSqlitePassPhrase(_PasswordKey));
                    }
                    _Connection.Open();
                    using (SQLiteTransaction transaction = _Connection.BeginTransaction())
                    {
                        using (SQLiteCommand command = new SQLiteCommand(_Connection))
                        {
                            isSuccess = _CreateTableIfNotAvailable(command);
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    isSuccess = false;
                    Logger.Error(ex, "SQLite _PrepareDatabase Failed.");
                }
            }
            return isSuccess;
        }
        
        /// <summary>
        /// Close, then Dispose, then null the field so a second Dispose finds nothing to release.
        /// </summary>
        private void _ReleaseDatabase()
        {
            try
            {
                if (_Connection != null)
                {
                    _Connection.Close();
                    _Connection.Dispose();
                    _Connection = null;
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SQLite _ReleaseDatabase Failed.");
            }
        }

        /// <summary>
        /// Reuses the caller's command, so its CommandText is overwritten. It checks again after
        /// CREATE so the result shows whether the table now exists; on a new empty file the first
        /// check fails, the table is created and the second check passes.
        /// </summary>
        private bool _CreateTableIfNotAvailable(SQLiteCommand command)
        {
            bool isSuccess = false;
            try
            { 
                if (!_IsTableExistent(command))
                {
                    command.CommandText = string.Format(_FormattedCreateTableCommand, _TableName, _TableRowStructrue);
                    command.ExecuteNonQuery();
                }
                isSuccess = _IsTableExistent(command);
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite _CreateTableIfNotAvailable Failed.");
            }
            return isSuccess;
        }

        /// <summary>
        /// Uses a COUNT(*) query as the test: on a missing table ExecuteReader throws, which is
        /// logged and gives false, so a file without the table logs one error when first opened.
        /// </summary>
        private bool _IsTableExistent(SQLiteCommand command)
        {
            bool isSuccess = false;
            try
            {
                command.CommandText = string.Format(_FormattedGetRowCountFromTableCommand, _TableName);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    isSuccess = reader != null;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logger.Error(ex, "SQLite _IsTableExistent Failed.");
            }
            return isSuccess;
        }
        #endregion
    }
}
