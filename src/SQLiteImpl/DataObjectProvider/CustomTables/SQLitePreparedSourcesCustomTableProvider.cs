/*
 * Holds a fixed map of IDs to formatted text as a SQLite temporary table sorted by that text.
 * CreateAndSort loads the map into an unsorted temporary table, copies it in order into the table
 * the base class reads, drops the unsorted one and releases the map. SQLite temporary tables
 * belong to one connection, so when the queue reports a temporary close, the rows are copied into
 * a regular backup table. On reopen, they are copied back into a new sorted temporary table and
 * the backup is dropped. IsReady waits for that copy-back to finish before reporting.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.CustomTables
{
    internal class SQLitePreparedSourcesCustomTableProvider : SQLiteSortedCustomTableDataProvider
    {
        /// <summary>
        /// Copied in the constructor and set to null once CreateAndSort has written it to the
        /// database.
        /// </summary>
        private IDictionary<int, string> _preparedData;
        private readonly SQLiteDataObjectProvider _sqliteDataProvider;
        private string _tempTableName;
        /// <summary>
        /// Generated on the first close and reused for later closes.
        /// </summary>
        private string _backupTableName;
        private bool _isReady;
        private const string SortedColumnTitle = "formattedText";
        /// <summary>
        /// ID followed by formattedText; CreateDataObjectFromSQLReader uses this list to read the
        /// rows.
        /// </summary>
        private readonly List<string> _columnNames; 
        /// <summary>
        /// The copy-back task started on reopen; it is written from the event handler and read in
        /// IsReady.
        /// </summary>
        private volatile Task _aTask;

        public SQLitePreparedSourcesCustomTableProvider(IDictionary<int, string> preparedData, SQLiteDataObjectProvider sqliteDataProvider, IDatabaseQueue databaseQueue) : base(databaseQueue)
        {
            // Copying the entries makes later changes to the caller's dictionary have no effect
            // here.
            _preparedData = new Dictionary<int, string>(preparedData);
            _sqliteDataProvider = sqliteDataProvider;
            SortOptions = new[] { new SortDescriptor(SortedColumnTitle, true) };
            _columnNames = new List<string> { "ID", SortedColumnTitle };
            // Both handlers are detached in Dispose.
            databaseQueue.ConnectionTemporaryClosed += HandleDatabaseTempClosed;
            databaseQueue.ConnectionReopened += HandleDatabaseReopened;
        }

        /// <summary>
        /// Each detach sits in its own try, so a failure in the first still lets the second run and
        /// base.Dispose always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!_disposed)
                {
                    DbQueue.ConnectionTemporaryClosed -= HandleDatabaseTempClosed;
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                if (!_disposed)
                {
                    DbQueue.ConnectionReopened -= HandleDatabaseReopened;
                }
            }
            catch
            {
                // ignored
            }

            base.Dispose(disposing);
        }

        protected override string TempTableName
        {
            get { return _tempTableName; }
        }

        private void TempTableName_Set(string value)
        {
            _tempTableName = value;
        }

        public override bool IsReady
        {
            get
            {
                // When ready, waits on the copy-back task so callers never read a table that does
                // not exist yet. Once that task has completed, the wait returns at once.
                if (_isReady && _aTask != null)
                {
                    _aTask.Wait();
                }
                return _isReady;
            }
        }

        private void IsReady_Set(bool value)
        {
            _isReady = value;
        }

        protected override IDataObject CreateDataObjectFromSQLReader(SQLiteDataReader sqlDataReader)
        {
            return _sqliteDataProvider.CreateDataObjectFromSQLReader(sqlDataReader, false,_columnNames,false,false);
        }

        /// <summary>
        /// Marks the provider not ready and copies the current rows into a regular table (no TEMP)
        /// so they outlive the closed connection. Any failure is rethrown as
        /// DataIsNotAvailableException.
        /// </summary>
        public void HandleDatabaseTempClosed(object sender, EventArgs e)
        {
            IsReady_Set(false);

            if (_backupTableName == null)
            {
                _backupTableName = "PreparedSourcesCustomTable_Backup_" + Guid.NewGuid().ToString("N");
            }

            try
            {
                DbQueue.ExecuteSync(conn =>
                {
                    if (conn == null)
                        return;

                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = string.Format("CREATE TABLE {0} AS SELECT * FROM {1}", _backupTableName, TempTableName);
                        command.ExecuteNonQuery();
                    }
                });
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }

            // The temporary table is gone with the connection, so no name is kept.
            TempTableName_Set(null);
        }

        public void HandleDatabaseReopened(object sender, EventArgs e)
        {
            // The name and ready flag are set right after queuing, before the copy runs; IsReady's
            // wait on _aTask covers that gap.
            var sortedTempTableName = "PreparedSourcesCustomTable_" + Guid.NewGuid().ToString("N");
            _aTask = DbQueue.ExecuteAsync(conn =>
            {
                if (conn == null)
                    return;

                using (var command = new SQLiteCommand(conn))
                {
                    // Re-sorts by formattedText with the localized_caseinsensitive collation named
                    // explicitly.
                    command.CommandText = string.Format("CREATE TEMPORARY TABLE {0} AS SELECT * FROM {1} ORDER BY {2} COLLATE localized_caseinsensitive ASC",
                        sortedTempTableName, _backupTableName, SortedColumnTitle);
                    command.ExecuteNonQuery();

                    command.CommandText = string.Format("DROP TABLE {0}", _backupTableName);
                    command.ExecuteNonQuery();
                }
            });

            TempTableName_Set(sortedTempTableName);
            IsReady_Set(true);
        }

        public Task CreateAndSort()
        {
            return DbQueue.ExecuteAsync(conn =>
            {
                if (conn == null)
                    return;

                // One GUID names both tables of this run.
                var currentGuid = Guid.NewGuid().ToString("N");
                var unsortedTempTableName = "PreparedSourcesCustomTable_Unsorted_" + currentGuid;
                var sortedTempTableName = "PreparedSourcesCustomTable_" + currentGuid;

                try
                {
                    // The collation on the text column is the one the ORDER BY below uses.
                    var queryText = string.Format("CREATE TEMPORARY TABLE {0} ({1} INTEGER PRIMARY KEY, {2} TEXT COLLATE localized_caseinsensitive)", 
                        unsortedTempTableName, _columnNames[0], _columnNames[1]);

                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = queryText;
                        command.ExecuteNonQuery();

                        queryText = string.Format("INSERT INTO {0} (ID, formattedText) VALUES (?,?)", unsortedTempTableName);
                        command.CommandText = queryText;

                        // The two positional parameters are added per row and cleared after each
                        // insert, so every row binds exactly two values.
                        foreach (var kvp in _preparedData)
                        {
                            var dataObjectIdParam = new SQLiteParameter();
                            var formattedTextParam = new SQLiteParameter();

                            dataObjectIdParam.Value = kvp.Key;
                            command.Parameters.Add(dataObjectIdParam);

                            formattedTextParam.Value = kvp.Value;
                            command.Parameters.Add(formattedTextParam);

                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }

                        queryText = string.Format("CREATE TEMPORARY TABLE {0} AS SELECT * FROM {1} ORDER BY {2} ASC", sortedTempTableName,
                            unsortedTempTableName, SortedColumnTitle);

                        command.CommandText = queryText;
                        command.ExecuteNonQuery();
                        
                        // The map is no longer needed once its rows are in the table.
                        _preparedData = null;
                        TempTableName_Set(sortedTempTableName);
                        IsReady_Set(true);
                    }
                }
                catch
                {
                    // On failure, the sorted table is dropped if it was created, and the exception
                    // is rethrown.
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = "DROP TABLE IF EXISTS " + sortedTempTableName;
                        command.ExecuteNonQuery();
                    }

                    throw;
                }
                finally
                {
                    // The unsorted table is dropped on success and on failure alike.
                    using (var command = new SQLiteCommand(conn))
                    {
                        command.CommandText = "DROP TABLE IF EXISTS " + unsortedTempTableName;
                        command.ExecuteNonQuery();
                    }
                }

            });
        }

    }
}
