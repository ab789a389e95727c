/*
 * Keeps one SQLite connection to the file named by the settings, creates five tables the first
 * time, and offers read, save and delete calls for each table that all go through a few shared
 * private helpers. ConfigData rows carry an IDKEY, so several rows fold into one
 * DataAccessElement; the other four tables hold one name-value pair per row. A save deletes the
 * existing rows for the key or name and inserts them again between BEGIN and COMMIT, so a save
 * replaces the stored record rather than merging with it. Every SQL statement is built as text,
 * with single quotes doubled by EscapeSingleQuotes. The constructor opens the connection that
 * every later call uses, and Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared.DataStore
{
    /// <summary>
    /// Access layer for the SQLite persisted data file
    /// </summary>
    public class SQLitePersistedDataAccess : IPersistedDataAccess , IDisposable
    {
        // class fields
        private string _filePath = string.Empty;
        /// <summary>
        /// The one connection every command runs on, including the BEGIN, COMMIT and ROLLBACK
        /// statements, which is why those statements cover the DELETE and INSERT statements issued
        /// between them. It is opened in the constructor and closed and set to null in Dispose.
        /// </summary>
        private SQLiteConnection _connection = null;

        /// <summary>
        /// Constructor requires ConfigSettings
        /// </summary>
        /// <param name="settings"></param>
        public SQLitePersistedDataAccess(IAppConfig settings)
        {
            // Tables are created only when the file is missing or empty. An existing file with
            // data is expected to already hold all five tables.
            bool createTables = false;

            // With null settings nothing is opened and _connection stays null.
            if (settings != null)
            {
                _filePath = settings.DataStorePath;
                FileInfo fileInfo = new FileInfo(_filePath);
                if (!fileInfo.Exists)
                {
                    createTables = true;
                }
                else if (fileInfo.Length == 0)  // if file is zero length delete it and create a new one
                {
                    createTables = true;
                    // The empty file is removed so that opening the connection creates a fresh
                    // database file, which then gets the tables below.
                    fileInfo.Delete();
                }
                string connectionString = @"Data Source=" + _filePath;
                _connection = new SQLiteConnection(connectionString);
                if (_connection == null)
                {
                    throw new FileNotFoundException(_filePath + " could not be opened");
                }
                // Table creation needs an open connection, so the CREATE TABLE statements come
                // after Open.
                _connection.Open();
                if (createTables)
                {
                    // ConfigData is the only table with the extra IDKEY column, because its rows
                    // are grouped into multi-property records.
                    Create4ColumnTable(TableName.ConfigData);
                    Create3ColumnTable(TableName.IolsInfo);
                    Create3ColumnTable(TableName.VisaInfo);
                    Create3ColumnTable(TableName.TulipParamInfo);
                    Create3ColumnTable(TableName.TulipAliasInfo);
                }
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SQLitePersistedDataAccess()
        {
            // nothing to destruct
        }

        #region IDisposable Members

        /// <summary>
        /// Standard dispose method
        /// </summary>
        public void Dispose()
        {
            if (_connection != null)
            {
                // Close comes before Dispose, and the field is then set to null, so a second call
                // to Dispose does nothing.
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }
        #endregion

        #region public config data return methods

        /// <summary>
        /// The config calls read and write ConfigData as grouped records, but the agent-map calls
        /// below read and write the TulipAliasInfo name-value table.
        /// </summary>
        public List<DataAccessElement> GetConfigElements()
        {
            List<DataAccessElement> result = GetDataAccessElements(TableName.ConfigData);
            return result;
        } // GetConfigElements

        public void SaveOrUpdateConfigElement(DataAccessElement dataAccessElement)
        {
            SaveOrUpdateDataAccessElement(dataAccessElement, TableName.ConfigData);
        } // SaveOrUpdateConfigElement



        public void DeleteConfigElement(DataAccessElement dataAccessElement)
        {
            DeleteDataAccessElement(dataAccessElement, TableName.ConfigData);
        } // DeleteConfigElement

        /// <summary>
        /// The agent map is kept in TulipAliasInfo, not in ConfigData.
        /// </summary>
        public List<NameValueElement> GetConfigAgentMap()
        {
            List<NameValueElement> result = GetNameValueElements(TableName.TulipAliasInfo);
            return result;
        } // GetConfigAgentMap

        public void SaveOrUpdateConfigAgentMap(NameValueElement nameValueElement)
        {
            SaveOrUpdateNameValueElement(nameValueElement, TableName.TulipAliasInfo);
        } // SaveOrUpdateConfigAgentMap

        public void DeleteConfigAgentMap(NameValueElement nameValueElement)
        {
            DeleteNameValueElement(nameValueElement, TableName.TulipAliasInfo);
        } // DeleteConfigAgentMap

        #endregion



        #region public iols info return methods

        /// <summary>
        /// The IolsInfo, VisaInfo and TulipParamInfo groups below differ only in the table name
        /// they pass to the shared name-value helpers.
        /// </summary>
        public List<NameValueElement> GetIolsInfo()
        {
            List<NameValueElement> result = GetNameValueElements(TableName.IolsInfo);
            return result;
        } // GetIolsInfo

        public void SaveOrUpdateIolsInfo(NameValueElement nameValueElement)
        {
            SaveOrUpdateNameValueElement(nameValueElement, TableName.IolsInfo);
        } // SaveOrUpdateIolsInfo

        public void DeleteIolsInfo(NameValueElement nameValueElement)
        {
            DeleteNameValueElement(nameValueElement, TableName.IolsInfo);
        } // DeleteIolsInfo

        #endregion

        #region public visa info return methods

        public List<NameValueElement> GetVisaInfo()
        {
            List<NameValueElement> result = GetNameValueElements(TableName.VisaInfo);
            return result;
        } // GetVisaInfo

        public void SaveOrUpdateVisaInfo(NameValueElement nameValueElement)
        {
            SaveOrUpdateNameValueElement(nameValueElement, TableName.VisaInfo);
        } // SaveOrUpdateVisaInfo

        public void DeleteVisaInfo(NameValueElement nameValueElement)
        {
            DeleteNameValueElement(nameValueElement, TableName.VisaInfo);
        } // DeleteVisaInfo

        #endregion

        #region public tulip param info return methods

        public List<NameValueElement> GetTulipParamInfo()
        {
            List<NameValueElement> result = GetNameValueElements(TableName.TulipParamInfo);
            return result;
        } // GetTulipParamInfo

        public void SaveOrUpdateTulipParamInfo(NameValueElement nameValueElement)
        {
            SaveOrUpdateNameValueElement(nameValueElement, TableName.TulipParamInfo);
        } // SaveOrUpdateTulipParamInfo

        public void DeleteTulipParamInfo(NameValueElement nameValueElement)
        {
            DeleteNameValueElement(nameValueElement, TableName.TulipParamInfo);
        } // DeleteTulipParamInfo

        #endregion




        /// <summary>
        /// Table names
        /// </summary>
        private struct TableName
        {
            // defined here is the table names 
            public const string ConfigData      = @"ConfigData";
            /// <summary>
            /// These names are placed into SQL text unescaped and unquoted in the INSERT and DELETE
            /// statements, so they must stay plain identifiers.
            /// </summary>
            public const string IolsInfo        = @"IolsInfo";
            public const string VisaInfo        = @"VisaInfo";
            public const string TulipParamInfo  = @"TulipParamInfo";
            public const string TulipAliasInfo  = @"TulipAliasInfo";
        }; // struct



        /// <summary>
        /// Reads sqlite_master and returns every table in the file, user tables included, sorted by
        /// name.
        /// </summary>
        public List<string> TableList
        {
            get
            {
                List<String> result = new List<string>();
                // Only rows of type 'table' are selected, so indexes and views are left out.
                string commandString = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";
                using (SQLiteCommand sqlCmd = _connection.CreateCommand())
                {
                    sqlCmd.CommandText = commandString;
                    using(SQLiteDataReader reader = sqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.GetString(0));
                        }
                    }
                }
                return result;
            }
        }



        public List<String> GetColumnNames(string tableName)
        {
            List<String> result = new List<string>();
            // The table name is escaped because it sits inside a quoted string literal here.
            string commandString = string.Format("PRAGMA table_info('{0}');", EscapeSingleQuotes(tableName));
            SQLiteDataReader reader = null;
            using (SQLiteCommand sqlCmd = _connection.CreateCommand())
            {
                sqlCmd.CommandText = commandString;
                reader = sqlCmd.ExecuteReader();
            }
            if (reader != null)
            {
                using (reader)
                {
                    while (reader.Read())
                    {
                        result.Add(reader[1].ToString());
                    }
                }
            }
            return result;
        } // GetColumnNames



        /// <summary>
        /// Columns
        /// </summary>
        private struct ColumnName
        {
            // defined here is the column names for the table names above
            public const string Id                  = @"ID";            // primary key
            /// <summary>
            /// Groups rows into one record in ConfigData. All rows with the same IDKEY belong to
            /// one DataAccessElement.
            /// </summary>
            public const string IdKey               = @"IDKEY";
            public const string Name                = @"NAME";
            public const string Value               = @"VALUE";
        }; // struct

        /// <summary>
        /// Folds the flat rows into records by IDKEY. For example, rows (A, RecordType, Pump), (A,
        /// Port, 3) and (a, Rate, 5) produce one element keyed "A" with Type Pump and Properties
        /// Port=3 and Rate=5, because the dictionary compares keys without regard to case.
        /// </summary>
        List<DataAccessElement> GetDataAccessElements(string tableName)
        {
            Dictionary<string, DataAccessElement> dataAccessElements
                = new Dictionary<string, DataAccessElement>(StringComparer.OrdinalIgnoreCase);
            List<DataAccessElement> result = new List<DataAccessElement>();
            string commandString = string.Format("SELECT * FROM '{0}';", tableName);
            SQLiteDataReader reader = null;
            using (SQLiteCommand sqlCmd = _connection.CreateCommand())
            {
                sqlCmd.CommandText = commandString;
                reader = sqlCmd.ExecuteReader();
            }
            if (reader != null)
            {
                // IDKEY is the key prefix for the next two elements.  The last element, "RecordType", is the value (which is being folded into
                // a DataAccessElement object
                using (reader)
                {
                    while (reader.Read())
                    {
                        string persistentIdKey = reader[ColumnName.IdKey].ToString();
                        string propertyName    = reader[ColumnName.Name].ToString();
                        string propertyValue   = reader[ColumnName.Value].ToString();
                        // The first row seen for a key creates the element. Later rows for that
                        // key add to the same element.
                        if (!dataAccessElements.ContainsKey(persistentIdKey))
                        {
                            DataAccessElement element = new DataAccessElement(persistentIdKey);
                            dataAccessElements.Add(persistentIdKey,element);
                        }
                        DataAccessElement dataElement = dataAccessElements[persistentIdKey];
                        // The reserved property name RecordType becomes the element's Type and is
                        // never added to Properties. This matches the row that
                        // SaveOrUpdateDataAccessElement writes first.
                        if (propertyName == "RecordType")
                        {
                            dataElement.Type = propertyValue;
                        }
                        else
                        {
                            dataElement.Properties.Add(propertyName, propertyValue);
                        }
                    } // while
                } // using
            }
            Dictionary<string,DataAccessElement>.ValueCollection valueCollection = dataAccessElements.Values;
            // The result holds one entry per distinct IDKEY. An empty table gives an empty list,
            // never null.
            result = valueCollection.ToList<DataAccessElement>();
            return result;
        } // GetDataAccessElements


        /// <summary>
        /// For example, key A with Type Pump and properties Port and Rate builds three INSERT
        /// statements: the RecordType row, then one row per property. After the DELETE, those three
        /// rows are the whole stored record, so any property no longer on the element is gone.
        /// </summary>
        void SaveOrUpdateDataAccessElement(DataAccessElement dataAccessElement, string tableName)
        {
            // All statements are built before BEGIN, so an error while building them happens
            // before any transaction starts.
            List<string> list = new List<string>();
            string persistentIdKey = dataAccessElement.Key;
            // the first entry will be the "RecordType"
            string commandString = GenerateTableInsertString(tableName, persistentIdKey, "RecordType", dataAccessElement.Type);
            list.Add(commandString);
            foreach (KeyValuePair<string, string> prop in dataAccessElement.Properties)
            {
                commandString = GenerateTableInsertString(tableName, persistentIdKey, prop.Key, prop.Value);
                list.Add(commandString);
            }
            try
            {
                // perform update as a transaction
                ExecuteNonQuery("BEGIN");
                // The DELETE runs inside the transaction. If an INSERT fails, the ROLLBACK
                // restores the old rows too.
                DeleteDataAccessElement(dataAccessElement,tableName);
                ExecuteNonQuery(list);
                ExecuteNonQuery("COMMIT");
            }
            catch (Exception)
            {
                ExecuteNonQuery("ROLLBACK");
                throw;
            }
        } // SaveOrUpdateDataAccessElement

        void DeleteDataAccessElement(DataAccessElement dataAccessElement, string tableName)
        {
            // Removes every row with this IDKEY. A null key is treated as an empty string so that
            // EscapeSingleQuotes gets a non-null value.
            string commandString = string.Format("DELETE FROM {0} WHERE {1} = '{2}';", tableName, ColumnName.IdKey, EscapeSingleQuotes(dataAccessElement.Key ?? string.Empty));
            ExecuteNonQuery(commandString);
        } // DeleteDataAccessElement 


        /// <summary>
        /// Each row becomes its own NameValueElement, with no grouping. If several rows share a
        /// name, each one is returned.
        /// </summary>
        List<NameValueElement> GetNameValueElements(string tableName)
        {
            List<NameValueElement> result = new List<NameValueElement>();
            string commandString = string.Format("SELECT * FROM '{0}';", tableName);
            SQLiteDataReader reader = null;
            using (SQLiteCommand sqlCmd = _connection.CreateCommand())
            {
                sqlCmd.CommandText = commandString;
                reader = sqlCmd.ExecuteReader();
            }
            if (reader != null)
            {
                using (reader)
                {
                    while (reader.Read())
                    {
                        string propertyName = reader[ColumnName.Name].ToString();
                        string propertyValue = reader[ColumnName.Value].ToString();
                        NameValueElement nameValueElement = new NameValueElement(propertyName, propertyValue);
                        result.Add(nameValueElement);
                    } // while
                } // using
            }
            return result;
        } // GetNameValueElements


        /// <summary>
        /// Replaces every row with this name by a single new row, so after a save one name maps to
        /// one value.
        /// </summary>
        void SaveOrUpdateNameValueElement(NameValueElement nameValueElement, string tableName)
        {
            // The INSERT text is built before BEGIN, so a null Value fails in EscapeSingleQuotes
            // before the transaction starts.
            string commandString = GenerateTableInsertString(tableName, nameValueElement.Name, nameValueElement.Value);
            try
            {
                // perform update as a transaction
                ExecuteNonQuery("BEGIN");
                DeleteNameValueElement(nameValueElement, tableName);
                ExecuteNonQuery(commandString);
                ExecuteNonQuery("COMMIT");
            }
            catch (Exception)
            {
                ExecuteNonQuery("ROLLBACK");
                throw;
            }
        } // SaveOrUpdateNameValueElement

        void DeleteNameValueElement(NameValueElement nameValueElement, string tableName)
        {
            // The match on NAME is exact text equality under SQLite's default comparison, unlike
            // the grouping in GetDataAccessElements, which ignores case.
            string commandString = string.Format("DELETE FROM {0} WHERE NAME = '{1}';", tableName, EscapeSingleQuotes(nameValueElement.Name ?? string.Empty));
            ExecuteNonQuery(commandString);
        } // DeleteNameValueElement





        /// <summary>
        /// ExecuteNonQuery (see how many rows were affected)
        /// </summary>
        public void ExecuteNonQuery(string cmdText)
        {
            // Each call creates its own command on the shared connection and disposes it
            // afterward. Statements between BEGIN and COMMIT therefore still belong to one
            // transaction.
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                command.CommandText = cmdText;
                // ReSharper disable UnusedVariable
                int rowCount = command.ExecuteNonQuery();
                // ReSharper restore UnusedVariable
            }
        } // ExecuteNonQuery

        /// <summary>
        /// ExecuteNonQuery for multiple entries
        /// </summary>
        public void ExecuteNonQuery(List<string> cmdList)
        {
            // The statements run in list order on one reused command. An empty list runs nothing.
            int rowCount = 0;
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                // If a statement throws, the ones after it are not run. The statements already run
                // stay pending in any open transaction.
                for(int iii = 0; iii < cmdList.Count; iii++)
                {
                    command.CommandText = cmdList[iii];
                    rowCount += command.ExecuteNonQuery();
                }
            }
        } // ExecuteNonQuery


        #region table generators

        private void Create4ColumnTable(string tableName)
        {
            // ID INTEGER PRIMARY KEY makes the ID column the table's rowid, which the INSERT
            // statements fill automatically by passing NULL.
            string commandString = string.Format(
                @"CREATE TABLE {0}({1} INTEGER PRIMARY KEY, {2} STRING, {3} STRING, {4} STRING);"
                , tableName, ColumnName.Id, ColumnName.IdKey, ColumnName.Name, ColumnName.Value);
            ExecuteNonQuery(commandString);
        } // Create4ColumnTable

        private void Create3ColumnTable(string tableName)
        {
            // Same layout as the four-column table but without IDKEY. The three-column INSERT
            // depends on this column order: ID, NAME, VALUE.
            string commandString = string.Format(
                @"CREATE TABLE {0}({1} INTEGER PRIMARY KEY, {2} STRING, {3} STRING);"
                , tableName, ColumnName.Id, ColumnName.Name, ColumnName.Value);
            ExecuteNonQuery(commandString);
        } // Create3ColumnTable

        #endregion


        #region helper methods


        static void DisplayDbString(string dbString, bool verbose)
        {
        } // DisplayDbString

        /// <summary>
        /// Builds an INSERT statement for the four-column table, with values in column order ID,
        /// IDKEY, NAME, VALUE. The NULL for ID makes SQLite assign the next rowid. A null
        /// persistentId becomes an empty string, but a null name or value throws in
        /// EscapeSingleQuotes.
        /// </summary>
        static string GenerateTableInsertString(string tableName, string persistentId, string name, string value)
        {
            string fixedName = EscapeSingleQuotes(name);
            string fixedValue = EscapeSingleQuotes(value);
            string result = string.Format("INSERT INTO {0} VALUES(NULL, '{1}', '{2}', '{3}');", tableName, EscapeSingleQuotes(persistentId ?? string.Empty), fixedName, fixedValue);
            return result;
        } // GenerateTableInsertString

        /// <summary>
        /// Builds an INSERT statement for the three-column tables, in column order ID, NAME, VALUE.
        /// Here name and value are both passed to EscapeSingleQuotes unguarded, so either being
        /// null throws.
        /// </summary>
        static string GenerateTableInsertString(string tableName, string name, string value)
        {
            string fixedName = EscapeSingleQuotes(name);
            string fixedValue = EscapeSingleQuotes(value);
            string result = string.Format("INSERT INTO {0} VALUES(NULL, '{1}', '{2}');", tableName, fixedName, fixedValue);
            return result;
        } // GenerateTableInsertString


        /// <summary>
        /// Doubles each single quote so the text can sit inside a SQL string literal. For example,
        /// it's becomes it''s, which SQLite reads back as it's. Calling Replace on a null string
        /// throws a NullReferenceException, which is why the delete helpers and the persistentId
        /// argument fall back to an empty string first.
        /// </summary>
        static string EscapeSingleQuotes(string name)
        {
            const string replaceWhat = @"'";
            const string replaceWith = @"''";
            string result = name.Replace(replaceWhat, replaceWith);
            return result;
        } // EscapeSingleQuotes
        #endregion
    } // class
} // Agilent.ACE2.Shared.DataStore
