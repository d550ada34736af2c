/*
 * Keeps named string settings in the Sync_Setting table, with an upsert for one setting, a batched
 * upsert for many, and a read of every row. Each write looks the name up first, then inserts a new
 * row or updates the existing one. When journaling is allowed, every insert or update is also
 * recorded through AddOperationToJournal, keyed by the row's Id. All database work runs inside the
 * ExecuteCommandSync callback, and a null connection there means nothing is read or written.
 */
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DataObjectProviderJournalSQLiteProvider = FTM.Data.DF.SQLiteImpl.DataObjectProvider.ISQLiteJournalProvider;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// SQLSyncSettingsProvider
    /// </summary>
    internal class SQLSyncSettingsProvider : SQLSyncProvider, ISyncSettingsProvider
    {
        /// <summary>
        /// SQLSyncSettingsProvider
        /// </summary>
        public SQLSyncSettingsProvider(IDatabaseQueue dbQueue, DataObjectProviderJournalSQLiteProvider journalProvider) 
            : base(dbQueue, journalProvider)
        {
        }
        /// <summary>
        /// SetSetting
        /// </summary>
        /// <param name="settingName">Name of setting to set</param>
        /// <param name="settingValue">Setting value</param>
        public void SetSetting(string settingName, string settingValue)
        {
            // Only the name is required. A null settingValue is accepted and bound as it stands,
            // so it can be stored as the row's StringValue.
            if (settingName == null)
            {
                throw new ArgumentNullException("'settingName' is null");
            }
            ExecuteCommandSync(conn =>
            {
                // With no connection the method returns quietly: no exception is thrown and the
                // setting is not stored.
                if (conn == null) return;
                var settingNameParam = new SQLiteParameter { Value = settingName };
                var settingStringParam = new SQLiteParameter { Value = settingValue };
                string selectQuery = "SELECT Id FROM " + TableName + " WHERE Name = ?";
                // The select, update and insert commands are all prepared before any of them runs,
                // so the choice between insert and update can be made after the lookup without
                // building more commands.
                using (var searchCommand = GetSQLiteCommand(selectQuery))
                {
                    searchCommand.Object.Parameters.Add(settingNameParam);
                    string updateQuery = "UPDATE " + TableName + " SET StringValue = ? WHERE Name = ?";
                    using (var updateCommand = GetSQLiteCommand(updateQuery))
                    {
                        updateCommand.Object.Parameters.Add(settingStringParam);
                        // The same parameter objects are shared between the commands. The
                        // placeholders are positional, so the order of the Add calls decides what
                        // binds where: the update takes the value and then the name, while the
                        // insert takes the name and then the value.
                        updateCommand.Object.Parameters.Add(settingNameParam);
                        string insertQuery = "INSERT INTO " + TableName + " (Name, StringValue) values (?, ?)";
                        bool isJournalAllowed = IsJournalAllowed();
                        if (isJournalAllowed)
                        {
                            // The appended statement makes ExecuteScalar on the insert return the
                            // new row id. The insert journal entry needs that id for its key and
                            // its "ID" value.
                            insertQuery += ";select last_insert_rowid()";
                        }
                        using (var insertCommand = GetSQLiteCommand(insertQuery))
                        {
                            insertCommand.Object.Parameters.Add(settingNameParam);
                            insertCommand.Object.Parameters.Add(settingStringParam);
                            // A null lookup result means no row has this name, so pkEntry has no
                            // value and the code inserts. Otherwise it keeps the found Id and
                            // updates the row by name.
                            long? pkEntry = IntegralUnboxing.FromDbToNInt64(searchCommand.Object.ExecuteScalar());
                            bool dataInsert = !pkEntry.HasValue;
                            if (dataInsert)
                            {
                                pkEntry = IntegralUnboxing.FromDbToNInt64(insertCommand.Object.ExecuteScalar());
                            }
                            else
                            {
                                updateCommand.Object.ExecuteNonQuery();
                            }
                            if (isJournalAllowed)
                            {
                                if (dataInsert)
                                {
                                    // The insert journal entry records the whole new row.
                                    // pkEntry.Value is only read when journaling is on, which is
                                    // also when the insert query returns the row id.
                                    AddOperationToJournal(OperationType.Insert, pkEntry.Value, new Dictionary<string, object>
                                    {
                                        { "ID", pkEntry.Value },
                                        { "Name", settingName },
                                        { "StringValue", settingValue }
                                    });
                                }
                                else
                                {
                                    // The update entry carries only StringValue, because Name is
                                    // the lookup key and stays the same.
                                    AddOperationToJournal(OperationType.Update, pkEntry.Value, new Dictionary<string, object>
                                    {
                                        { "StringValue", settingValue }
                                    });
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// SetSettings
        /// </summary>
        /// <param name="settings">Setting value</param>
        public void SetSettings(IEnumerable<Setting> settings)
        {
            // A null collection throws, but an empty one is allowed: the commands are prepared and
            // the loop simply does nothing.
            if (settings == null)
            {
                throw new ArgumentNullException("'settings' is null");
            }
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                // Named placeholders let one parameter object serve every command whatever its
                // position. For example, the update uses @2, @4 and then @1.
                string selectQuery = $"SELECT Id FROM {TableName} WHERE Name = @1";
                string insertQuery = $"INSERT INTO {TableName} (Name, StringValue, CreateDate, ModifyDate) Values (@1, @2, @3, @4)";
                bool isJournalAllowed = IsJournalAllowed();
                if (isJournalAllowed)
                {
                    insertQuery += ";select last_insert_rowid()";
                }
                string updateQuery = $"UPDATE {TableName} SET StringValue = @2, ModifyDate = @4 WHERE Name = @1";

                // The four parameters are created once with fixed DbTypes. Each pass of the loop
                // only changes their Value, so all three commands see the current setting without
                // being rebuilt.
                var nameParam = new SQLiteParameter("@1", System.Data.DbType.String);
                var valueParam = new SQLiteParameter("@2", System.Data.DbType.String);
                var createDateParam = new SQLiteParameter("@3", System.Data.DbType.DateTime);
                var modifyDateParam = new SQLiteParameter("@4", System.Data.DbType.DateTime);

                using (var selectCommand = GetSQLiteCommand(selectQuery))
                {
                    selectCommand.Object.Parameters.Add(nameParam);

                    using (var insertCommand = GetSQLiteCommand(insertQuery))
                    {
                        insertCommand.Object.Parameters.Add(nameParam);
                        insertCommand.Object.Parameters.Add(valueParam);
                        insertCommand.Object.Parameters.Add(createDateParam);
                        insertCommand.Object.Parameters.Add(modifyDateParam);

                        using (var updateCommand = GetSQLiteCommand(updateQuery))
                        {
                            updateCommand.Object.Parameters.Add(nameParam);
                            updateCommand.Object.Parameters.Add(valueParam);
                            updateCommand.Object.Parameters.Add(modifyDateParam);

                            foreach (var setting in settings)
                            {
                                // One timestamp is taken per setting, so the stored CreateDate and
                                // ModifyDate match the journal values exactly. Unlike SetSetting,
                                // this path writes both date columns.
                                DateTime fixedDate = DateTime.UtcNow;
                                createDateParam.Value = fixedDate;
                                modifyDateParam.Value = fixedDate;
                                nameParam.Value = setting.Name;
                                valueParam.Value = setting.StringValue;
                                // The insert-or-update choice works the same way as in SetSetting:
                                // no Id found for the name means the setting is inserted.
                                long? pkEntry = IntegralUnboxing.FromDbToNInt64(selectCommand.Object.ExecuteScalar());
                                bool dataInsert = !pkEntry.HasValue;
                                if (dataInsert)
                                {
                                    pkEntry = IntegralUnboxing.FromDbToNInt64(insertCommand.Object.ExecuteScalar());
                                }
                                else
                                {
                                    // The update is run through ExecuteScalar, and its result is
                                    // ignored because the row was already found by the lookup.
                                    updateCommand.Object.ExecuteScalar();
                                }
                                if (isJournalAllowed)
                                {
                                    if (dataInsert)
                                    {
                                        AddOperationToJournal(OperationType.Insert, pkEntry.Value, new Dictionary<string, object>
                                        {
                                            { "ID", pkEntry.Value },
                                            { "Name", setting.Name },
                                            { "StringValue", setting.StringValue },
                                            { "CreateDate", fixedDate },
                                            { "ModifyDate", fixedDate }
                                        });
                                    }
                                    else
                                    {
                                        // An update journals only the new value and ModifyDate.
                                        // CreateDate is not part of the update, so it keeps its
                                        // original value.
                                        AddOperationToJournal(OperationType.Update, pkEntry.Value, new Dictionary<string, object>
                                        {
                                            { "StringValue", setting.StringValue },
                                            { "ModifyDate", fixedDate }
                                        });
                                    }
                                }
                            }

                        }
                    }
                }
            });
        } 
        /// <summary>
        /// TableName
        /// </summary>
        public override string TableName => "Sync_Setting";

        /// <summary>
        /// GetSettings
        /// </summary>
        public List<Setting> GetSettings()
        {
            // The list is only created once a first row is read. Callers therefore get null, not
            // an empty list, when the table has no rows or there is no connection.
            List<Setting> settings = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null) return;
                string selectQuery = "SELECT Name, StringValue FROM " + TableName;
                using (var selectCommand = GetSQLiteCommand(selectQuery))
                {
                    using (var selectReader = selectCommand.Object.ExecuteReader())
                    {
                        if (selectReader.Read())
                        {
                            settings = new List<Setting>();
                            do
                            {
                                // The value is read with GetValue so that a NULL StringValue can
                                // be checked and turned into null. Name is read with GetString,
                                // which expects the column to hold a value.
                                var stringValue = selectReader.GetValue(1);
                                settings.Add(new Setting
                                {
                                    Name = selectReader.GetString(0),
                                    StringValue = stringValue == null || stringValue is DBNull ? null : stringValue.ToString()
                                });
                            }
                            while (selectReader.Read());
                        }
                    }
                }
            });
            return settings;
        }
    }
}
