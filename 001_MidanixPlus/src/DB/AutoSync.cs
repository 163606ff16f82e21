/*
 * Keeps a log of auto-sync runs in a local SQLite table. AutoSyncRecord holds one run.
 * AutoSyncDataBase turns a record into a literal VALUES list, or a device into a WHERE/ORDER BY
 * condition, and passes that text to SqliteWrapper, which runs it on its open connection. Query
 * results come back as an SQLiteDataReader that _ParseRecordsFromDataReader reads by column
 * position, so _TableRowStructure, _ConstructTableRowData and the parser must keep the same column
 * order. Default lazily builds one shared instance on a file under the local application data
 * folder, and errors are logged and reported as null, false or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

using Midanix.Plus.Models.Core;
using Midanix.Plus.Foundation.Util;
using CommonServiceLocator;
using Midanix.Plus.Security;


namespace Midanix.Plus.DB
{
    /// <summary>
    /// Saved as its integer in the SyncResult column, so fail is 0 and success is 1; reordering the
    /// members would change what existing rows mean.
    /// </summary>
    public enum AutoSyncResult
    { 
        fail,
        success
    }


    /// <summary>
    /// One row of the table; ID is filled when rows are read, and on insert SQLite assigns it
    /// instead.
    /// </summary>
    public class AutoSyncRecord
    {
        public int ID { get; set; }
        public string DeviceID { get; set; }
        /// <summary>
        /// AutoSyncKindType is a flags enum, so a combined value such as Photo|Video is saved as
        /// the single integer 5.
        /// </summary>
        public AutoSyncKindType SyncKind { get; set; }
        public AutoSyncActionType SyncAction { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public AutoSyncResult SyncResult { get; set; }
        public int ImageFileNumber { get; set; }
        public int VedioFileNumber { get; set; }
        public int AudioFileNumber { get; set; }
        public int OtherFileNumber { get; set; }
        /// <summary>
        /// Computed on each read and not stored; for example 3 images, 1 video, 0 audio and 2
        /// others give 6.
        /// </summary>
        public int AllFileNumber
        {
            get
            {
                return VedioFileNumber + AudioFileNumber + OtherFileNumber + ImageFileNumber;
            }
        }
        /// <summary>
        /// Uses the current culture's short date and short time formats, joined by one space.
        /// </summary>
        public string EndTimeString
        {
            get { return EndTime.ToShortDateString() + " " + EndTime.ToShortTimeString(); }
        }

    }

    /// <summary>
    /// Owns one SqliteWrapper whose connection stays open until Dispose; after that the public
    /// members find no store and return null or false.
    /// </summary>
    internal class AutoSyncDataBase
    {
        #region static members
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private static AutoSyncDataBase _defaultInstance = null;
        /// <summary>
        /// Built on first access and then reused; once built it is not replaced, even if its
        /// wrapper failed to open.
        /// </summary>
        public static AutoSyncDataBase Default 
        { 
            get 
            { 
                if (_defaultInstance == null)
                {
                    _defaultInstance = new AutoSyncDataBase(_DefaultDatabaseFileFullPath);
                }
                
                return _defaultInstance; 
            } 
        }

        private static string _DefaultDatabaseFileFullPath
        {
            get
            {
                // _Initialize creates the folders; SQLite creates only the file.
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Evritra\\Midanix+\\AutoSyncInfo.db";
            }
        }

        private static string _TableName
        {
            get
            {
                return "AutoSyncTable";
            }
        }

        /// <summary>
        /// Column list for CREATE TABLE, whose order fixes the positions 0 to 10 read by the parser
        /// and the value order in _ConstructTableRowData. The table is only created when missing,
        /// so editing this does not change the table in an existing file.
        /// </summary>
        private static string _TableRowStructure
        {
            get
            {
                StringBuilder structure_builder = new StringBuilder();
                structure_builder.Append("ID integer NOT NULL PRIMARY KEY autoincrement,");
                structure_builder.Append("DeviceID varchar(128) NOT NULL,");
                structure_builder.Append("SyncKind integer NOT NULL,");
                structure_builder.Append("SyncAction integer NOT NULL,");
                structure_builder.Append("StartTime datetime NOT NULL,");
                structure_builder.Append("EndTime datetime NOT NULL,");
                structure_builder.Append("SyncResult integer NOT NULL,");
                structure_builder.Append("ImageFileNumber integer NOT NULL," );
                structure_builder.Append("VedioFileNumber integer NOT NULL," );
                structure_builder.Append("AudioFileNumber integer NOT NULL,");
                structure_builder.Append("OtherFileNumber integer NOT NULL");
                return structure_builder.ToString();
            }
        }

        /// <summary>
        /// Doubles each single quote so the text stays inside one quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null stays null.
        /// </summary>
        private static string _EscapeSqlText(string text)
        {
            return text == null ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// Builds the text placed inside INSERT ... VALUES(...): null for ID so SQLite assigns the
        /// next key, the device ID and both times in quotes, and the enums as integers. Times are
        /// written to the second in 24-hour form, so 2:05:09 PM becomes 14:05:09 and fractions of a
        /// second are dropped. If a step throws, the text built so far is still returned.
        /// </summary>
        private static string _ConstructTableRowData(AutoSyncRecord record)
        {
            StringBuilder record_builder = new StringBuilder();
            try
            {
                record_builder.AppendFormat("null,"); // ID is auto increment
                record_builder.AppendFormat("'{0}',", _EscapeSqlText(record.DeviceID));
                record_builder.AppendFormat("{0},", (int)record.SyncKind);
                record_builder.AppendFormat("{0},", (int)record.SyncAction);
                record_builder.AppendFormat("'{0}',", record.StartTime.ToString("yyyy-MM-dd HH:mm:ss"));
                record_builder.AppendFormat("'{0}',", record.EndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                record_builder.AppendFormat("{0},", (int)record.SyncResult);
                record_builder.AppendFormat("{0},", record.ImageFileNumber);
                record_builder.AppendFormat("{0},", record.VedioFileNumber);
                record_builder.AppendFormat("{0},", record.AudioFileNumber);
                record_builder.AppendFormat("{0}",  record.OtherFileNumber);
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _ConstructTableRowData Failed.");
            }
            return record_builder.ToString();
        }

        /// <summary>
        /// A null or empty device ID selects every row. With desc set, the highest ID comes first.
        /// </summary>
        private static string _ConstructTableQueryCondition(string deviceID, bool desc = false)
        {
            // The result is appended after SELECT * FROM table, so it must be empty or start with
            // WHERE or ORDER BY; e.g. device A1 with desc set gives WHERE DeviceID='A1' ORDER BY
            // ID desc.
            string condition = "";
            try
            {
                if (!string.IsNullOrEmpty(deviceID))
                {
                    if (desc)
                    {
                        condition = string.Format("WHERE DeviceID='{0}' ORDER BY ID desc", _EscapeSqlText(deviceID));
                    }
                    else
                    {
                        condition = string.Format("WHERE DeviceID='{0}'", _EscapeSqlText(deviceID));
                    }
                }
                else if (desc)
                {
                    condition = "ORDER BY ID desc";
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "TrustDevicesDatabase _ConstructTableQueryCondition Failed.");
            }

            return condition;
        }

        /// <summary>
        /// Reads every column by position and casts stored integers straight to the enums. The
        /// using block disposes the reader here, so callers get a list and never the reader. On a
        /// read error the rows parsed so far are returned. Conditions.CheckNotNull is called
        /// outside the try, so whatever it throws goes to the caller, whose own catch logs it.
        /// </summary>
        private static IEnumerable<AutoSyncRecord> _ParseRecordsFromDataReader(SQLiteDataReader reader)
        {
            Conditions.CheckNotNull(reader);
            ICollection<AutoSyncRecord> records = new List<AutoSyncRecord>();
            try
            {
                using (reader)
                {
                    while (reader.Read())
                    {
                        AutoSyncRecord record = new AutoSyncRecord();
                        record.ID = reader.GetInt32(0);
                        record.DeviceID = reader.GetString(1);
                        record.SyncKind = (AutoSyncKindType)reader.GetInt32(2);
                        record.SyncAction = (AutoSyncActionType)reader.GetInt32(3);
                        record.StartTime = reader.GetDateTime(4);
                        record.EndTime = reader.GetDateTime(5);
                        record.SyncResult = (AutoSyncResult)reader.GetInt32(6);
                        record.ImageFileNumber = reader.GetInt32(7);
                        record.VedioFileNumber = reader.GetInt32(8);
                        record.AudioFileNumber = reader.GetInt32(9);
                        record.OtherFileNumber = reader.GetInt32(10);

                        records.Add(record);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _ParseRecordsFromDataReader Failed.");
            }
            return records;
        }
        #endregion        

        #region Lifecycle
        /// <summary>
        /// Errors during setup are logged by _Initialize and leave _SQLiteDatabase null, which the
        /// public members then treat as no store.
        /// </summary>
        public AutoSyncDataBase(string databaseFileFullPath)
        {
            _Initialize(databaseFileFullPath);
        }

        public void Dispose()
        {
            _Cleanup();
        }
        #endregion

        #region Public members
        /// <summary>
        /// True only when the wrapper's SELECT COUNT(*) gives more than zero; a missing store or a
        /// failed query also gives false.
        /// </summary>
        public bool HasRecords
        {
            get
            {
                if (_SQLiteDatabase == null)
                {
                    return false;
                }
                return _SQLiteDatabase.HasRowsInTable();
            }
        }


        /// <summary>
        /// Passes null as device ID, so the condition is empty and all rows come back in the
        /// table's default order. Returns null when there is no store, but an empty list when the
        /// query or parsing fails.
        /// </summary>
        public IEnumerable<AutoSyncRecord> GetAllRecords()
        {
            IEnumerable<AutoSyncRecord> records = new List<AutoSyncRecord>();
            try
            {
                if (_SQLiteDatabase == null)
                {
                    return null;
                }
                records = _ParseRecordsFromDataReader(_SQLiteDatabase.QueryDataFromTable(_ConstructTableQueryCondition(null)));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase GetAllRecords Failed.");
            }
            return records;
        }

        /// <summary>
        /// Like GetAllRecords but filtered to one device; a null or empty deviceID still returns
        /// every row.
        /// </summary>
        public IEnumerable<AutoSyncRecord> GetRecords(string deviceID)
        {
            IEnumerable<AutoSyncRecord> records = new List<AutoSyncRecord>();
            try
            {
                if (_SQLiteDatabase == null)
                {
                    return null;
                }
                records = _ParseRecordsFromDataReader(_SQLiteDatabase.QueryDataFromTable(_ConstructTableQueryCondition(deviceID)));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase GetAllRecords Failed.");
            }
            return records;
        }

        /// <summary>
        /// Orders by ID descending and takes the first row, so latest means most recently inserted,
        /// not latest EndTime. All of the device's rows are still read and parsed before one is
        /// picked; null when there are none.
        /// </summary>
        public AutoSyncRecord GetLatestRecord(string deviceID)
        {
            try
            {
                if (_SQLiteDatabase == null)
                {
                    return null;
                }
                IEnumerable<AutoSyncRecord> records = _ParseRecordsFromDataReader(_SQLiteDatabase.QueryDataFromTable(_ConstructTableQueryCondition(deviceID, true)));
                if (records != null)
                {
                    return records.FirstOrDefault();
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase GetAllRecords Failed.");
            }
            return null;
        }

        /// <summary>
        /// Locks this instance around the insert. UpdateRecord holds the same lock when it calls
        /// here, and a C# lock can be re-entered by the same thread, so that nested call does not
        /// block.
        /// </summary>
        public bool AddRecord(AutoSyncRecord record)
        {
            bool setSuccess = false;
            try
            {
                lock (this)
                {
                    if (_SQLiteDatabase == null)
                    {
                        return false;
                    }
                    setSuccess = _SQLiteDatabase.AddRowDataToTable(_ConstructTableRowData(record));
                }
            }
            catch (Exception ex)
            {
                setSuccess = false;
                Logger.Error(ex, "AutoSyncDataBase AddRecord Failed.");
            }
            return setSuccess;
        }

        /// <summary>
        /// Deletes by DeviceID, not by ID, so every row of that device is removed, not only this
        /// record. With no store the call fails inside the try and returns false.
        /// </summary>
        public bool RemoveRecord(AutoSyncRecord record)
        {
            bool removeSuccess = false;
            try
            {
                removeSuccess = _SQLiteDatabase.RemoveRowDataFromTable("DeviceID", record.DeviceID);
            }
            catch (Exception ex)
            {
                removeSuccess = false;
                Logger.Error(ex, "AutoSyncDataBase RemoveRecord Failed.");
            }
            return removeSuccess;
        }

        /// <summary>
        /// Replaces all of the device's rows with this one record: the delete runs first and its
        /// result is ignored, then the insert decides the return value. The new row gets a fresh
        /// ID, and each step commits in its own transaction.
        /// </summary>
        public bool UpdateRecord(AutoSyncRecord record)
        {
            bool setSuccess = false;
            try
            {
                lock (this)
                {
                    RemoveRecord(record);
                    setSuccess = AddRecord(record);
                }
            }
            catch (Exception ex)
            {
                setSuccess = false;
                Logger.Error(ex, "AutoSyncDataBase UpdateRecord Failed.");
            }
            return setSuccess;
        }
        #endregion

        #region Private members
        /// <summary>
        /// Path.GetDirectoryName must yield a folder, so the path has to include one. The non-empty
        /// key passed to the wrapper makes it set a pass phrase before opening, and since
        /// isSingleton is left false each AutoSyncDataBase gets its own connection.
        /// </summary>
        private void _Initialize(string databaseFileFullPath)
        {
            try
            {
                _DatabaseFileFullPath = databaseFileFullPath;
                Directory.CreateDirectory(Path.GetDirectoryName(_DatabaseFileFullPath));

                if (_SQLiteDatabase == null)
                {
                    _SQLiteDatabase = SqliteWrapper.GetInstance(_DatabaseFileFullPath, _TableName, _TableRowStructure, "SqlliteAutoSync");
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _Initialize Failed.");
            }
        }

        /// <summary>
        /// Nulling the field after Dispose makes later calls find no store and return early.
        /// </summary>
        private void _Cleanup()
        {
            try
            {
                if (_SQLiteDatabase != null)
                {
                    _SQLiteDatabase.Dispose();
                    _SQLiteDatabase = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "AutoSyncDataBase _Cleanup Failed.");
            }
        }

       

        private string _DatabaseFileFullPath { get; set; }
        /// <summary>
        /// Null when opening failed or after Dispose.
        /// </summary>
        private SqliteWrapper _SQLiteDatabase { get; set; }
        #endregion
    }
}
