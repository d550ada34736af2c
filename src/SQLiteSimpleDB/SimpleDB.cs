/*
 * Gives lock-guarded access to a single SQLite file under the application's user settings folder
 * and runs raw SQL text against it. connection() opens the file on first use and remembers a
 * failure, so later calls return null instead of retrying. QueryResponse hands that connection and
 * the shared _connMutex to SimpleDBResponse, which holds the lock until the response is disposed.
 * CheckTableDescription builds on these to create a table, or to add the columns missing from the
 * table's stored CREATE statement. Dispose closes the connection under the same lock and stops it
 * from being reopened.
 */
using FTM.Data.DF.SQLiteImpl;
using FTM.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FTM.Data.DF.SQLiteSimpleDB
{
    public class SimpleDB : IDisposable
    {
        public enum Location
        {
            Temp,
        }

        /// <summary>
        /// Name and Type are pasted into CREATE TABLE and ALTER TABLE text exactly as given. Type
        /// is appended after the name, so it can carry extra column text, for example "TEXT PRIMARY
        /// KEY".
        /// </summary>
        public struct ColumnDesc
        {
            public readonly string Name;
            public readonly string Type;

            public ColumnDesc(string name, string type)
            {
                Name = name;
                Type = type;
            }
        }

        private string _filePath;
        private string _password;
        private SQLiteConnectionFlags _flags;
        private SQLiteConnection _sqlConnection;

        private object _connMutex = new object();
        /// <summary>
        /// Once set, connection() keeps returning null for the life of this object, and
        /// CheckTableDescription then returns without doing anything.
        /// </summary>
        private bool _createConnectionFailed = false;
        private bool _disposed = false;


        public SimpleDB(string fileName, Location loc, string pwd)
        {
            string dir = FTM.Shared.Utils.GetAppUserSettingsRootPath();
            // For fileName "a.db", Location.Temp resolves to <settings root>/Temp/a.db. Any other
            // value leaves the file directly in the settings root.
            if (loc == Location.Temp)
                dir = Path.Combine(dir, "Temp");
            _filePath = Path.Combine(dir, fileName);
            _password = pwd;
        }
        /// <summary>
        /// This constructor sets only the path, so _password stays null when connecting.
        /// </summary>
        protected SimpleDB(string filePath)
        {
            _filePath = filePath;
        }

        #region IDisposable Members

        public void Dispose()
        {
            lock (_connMutex)
            {
                if (_disposed)
                    return;

                _disposed = true;
                if (_sqlConnection != null)
                {
                    _sqlConnection.Dispose();
                    _sqlConnection = null;
                }
            }
        }

        #endregion

        protected SQLiteConnection connection()
        {
            lock (_connMutex)
            {
                // The connection is created only once, and only if no earlier attempt failed and
                // the object has not been disposed. The lock stops two threads from opening it at
                // the same time.
                if (_sqlConnection == null && !_createConnectionFailed && !_disposed)
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(_filePath);
                        if (dir != null && !Directory.Exists(dir))
                            Directory.CreateDirectory(dir);

                        bool attachCreate = false;
                        bool synchronousOff = true;
                        bool autoRepair = false;

                        string connStr = DatabaseQueue.GetConnectionString(_filePath, _password, attachCreate, synchronousOff, autoRepair,
                            SQLiteJournalModeEnum.Memory, true);
                        _sqlConnection = new SQLiteConnection(connStr);
                        _sqlConnection.Flags |= _flags;
                        _sqlConnection.Open();
                    }
                    catch (Exception)
                    {
                        // Disposes a connection that was created but failed to open, so no
                        // half-open handle is kept.
                        if (_sqlConnection != null)
                            _sqlConnection.Dispose();
                        _sqlConnection = null;
                        _createConnectionFailed = true;
                    }
                }
            }
            // The value is returned after the lock is released, so a caller can receive null after
            // a failure or after Dispose.
            return _sqlConnection;

        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal; for example,
        /// O'Brien becomes O''Brien. A null value is returned as null.
        /// </summary>
        private static string EscapeQuotes(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public void CheckTableDescription(string tableName, IEnumerable<ColumnDesc> columns)
        {
            if (connection() == null)
                return;

            string safeTableName = EscapeQuotes(tableName);
            string createStrFromDb = null;
            // The name match ignores case. If several rows match, the sql text of the last row
            // read is kept.
            using (SimpleDBResponse resp = QueryResponse("SELECT * FROM sqlite_master WHERE type = 'table' AND name = '" + safeTableName + "' COLLATE NOCASE"))
            {
                foreach (IDataRecord row in resp)
                    createStrFromDb = row["sql"] as string;
            }
            // When there is no stored definition, the table is created with the columns in the
            // order given. For example, (xref TEXT) and (gedcom TEXT) produce CREATE TABLE 'T'
            // (xref TEXT, gedcom TEXT).
            if (createStrFromDb == null)
            {
                StringBuilder str = new StringBuilder("CREATE TABLE '" + safeTableName + "' (");
                bool firstCol = true;
                foreach (ColumnDesc desc in columns)
                {
                    if (!firstCol)
                        str.Append(", ");
                    str.Append(desc.Name);
                    str.Append(" ");
                    str.Append(desc.Type);
                    firstCol = false;
                }
                str.Append(")");
                this.Query(str.ToString());
            }
            else
            {
                //examples ( 3.7.X uses `` not ['] and Android uses no quotes ):
                //^_persons    CREATE TABLE '_persons' ( rowid INTEGER)
                //FTM4.24 ?    CREATE TABLE _persons( xref TEXT PRIMARY KEY  UNIQUE , gedcom TEXT, xrefAsInt INTEGER, ftmFlags INTEGER)
                Regex sqlTable = new Regex(@"CREATE\s+TABLE\s+['`]?(\S+?)['`]?\s*\(\s*(.+)\s*\)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                Regex sqlColumn = new Regex(@"^\s*['`]?(\S+?)['`]?\s+\.*", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                // The table name may be quoted or not. Unless there is exactly one match,
                // the table is left unchanged.
                MatchCollection matches = sqlTable.Matches(createStrFromDb);
                // For this pattern, Groups.Count is always 3: the whole match plus two captures.
                // The real test is that there is exactly one match.
                if (matches.Count == 1 && matches[0].Groups.Count == 3)//Collection should contain one match with two groups
                {
                    string[] defs = matches[0].Groups[2].Value.Split(',');
                    HashSet<string> alreadyHave = new HashSet<string>();
                    foreach (string def in defs)//Parse each column definition and pull out the column name.
                    {
                        // Only fragments with a space at index 1 or later are parsed. For example,
                        // "rowid INTEGER" yields the column "rowid", while a bare name with no
                        // type is skipped.
                        if (def.IndexOf(' ', 1) > 0)
                        {
                            matches = sqlColumn.Matches(def);
                            if (matches.Count != 0 && matches[0].Groups.Count >= 1)
                            {
                                string colName = matches[0].Groups[1].Value;
                                // Names are lowercased so that comparing them with the requested
                                // columns ignores case.
                                alreadyHave.Add(colName.ToLower());
                            }
                        }
                    }
                    foreach (ColumnDesc desc in columns)//Check each new column to see if it's available in the table definition
                    {
                        // For example, a missing column "xrefAsInt" of type INTEGER on table
                        // _persons runs ALTER TABLE '_persons' ADD 'xrefAsInt' INTEGER.
                        if (!alreadyHave.Contains(desc.Name.ToLower()))
                        {
                            string addStr = "ALTER TABLE '" + safeTableName + "' ADD '" + EscapeQuotes(desc.Name) + "' " + desc.Type;
                            this.Query(addStr);
                        }
                    }
                }
            }
        }

        public void Query(string qStr)
        {
            // The statement runs inside the SimpleDBResponse constructor, so disposing the
            // response right away just releases the reader and the lock.
            using (this.QueryResponse(qStr)) { }
        }

        /// <summary>
        /// The caller must dispose the response. _connMutex is held until then, so rows are read
        /// while no other query runs.
        /// </summary>
        public SimpleDBResponse QueryResponse(string qStr)
        {
            return new SimpleDBResponse(connection(), qStr, _connMutex);
        }
    }
}
