/*
 * Keeps, for each dynamic filter ID (called a group here), the set of person IDs that belong to it
 * and a colour index for each, in a SQLite table that is created when the provider is constructed.
 * Each public method runs its SQL through the base class's ExecuteCommandSync and hands the
 * supplied connection to a private overload, returning nothing or an empty result when no
 * connection is given. Methods that change rows raise ContentWillBeChanged before the write and
 * ContentHasBeenChanged after it, carrying the affected person IDs where they are known. For a
 * coloured group, inserts and deletes are also written to the journal when journaling is allowed;
 * uncoloured groups use a batched insert inside a transaction instead. GroupColorSet and
 * GroupColorRemoved write journal entries for a group's existing rows when its coloured state
 * changes.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLiteParameter = System.Data.SQLite.SQLiteParameter;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Only the removal by object ID is implemented from the slim interface; its two save methods
    /// and its dictionary-based remove do nothing.
    /// </summary>
    internal class SqLiteDynamicFilterIdProvider: SQLiteDataObjectProvider, IDynamicFilterIdProvider, ISlimDataObjectProvider
    {
        #region definitions and constructors

        /// <summary>
        /// Static so that the CREATE and DROP statements can embed it; TableName returns the same
        /// value.
        /// </summary>
        public static readonly string sTableName = "DynamicFilterResultSet";
        public SqLiteDynamicFilterIdProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
            // Running the CREATE statement on every construction works because each statement uses
            // IF NOT EXISTS.
            EnsureCreated();
        }

        public override string TableName { get { return sTableName; } }

        /// <summary>
        /// The unique constraint covers the triple (DynamicFilterID, PersonID, ColorIndex), so one
        /// person can be in the same group several times with different colour indexes but never
        /// twice with the same one. The two extra indexes serve lookups by group, which most
        /// queries here use, and by person, which GetColorsForPerson uses.
        /// </summary>
        private static readonly string _createTableSQL = $@"CREATE TABLE IF NOT EXISTS {sTableName}(ID INTEGER PRIMARY KEY, DynamicFilterID INTEGER NOT NULL, PersonID INTEGER NOT NULL, ColorIndex INTEGER NOT NULL DEFAULT 0, UID TEXT, CONSTRAINT CT_DynamicFilterResultSet UNIQUE (DynamicFilterID ASC, PersonID ASC, ColorIndex ASC)); CREATE INDEX IF NOT EXISTS IX_DynamicFilterResultSet_DynamicFilterID ON DynamicFilterResultSet(DynamicFilterID ASC); CREATE INDEX IF NOT EXISTS IX_DynamicFilterResultSet_PersonID ON DynamicFilterResultSet(PersonID ASC);";


        #endregion


        #region dao


        /// <summary>
        /// Public entry point for creating the table and its indexes; it is also called from the
        /// constructor.
        /// </summary>
        public void EnsureCreated()
        {
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                CreateTable(conn);
            });
        }

        /// <summary>
        /// Drops the whole table, not just its rows; EnsureCreated has to run again before the
        /// provider can be used.
        /// </summary>
        public void DeleteTable()
        {
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                DeleteTable(conn);
            });
        }

        private void CreateTable(SQLiteConnection conn)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = _createTableSQL;
                command.ExecuteNonQuery();
            }
        }

        private void DeleteTable(SQLiteConnection conn)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = $"DROP TABLE IF EXISTS {sTableName}";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Listeners get null event arguments here, because the IDs of the deleted persons are
        /// never read.
        /// </summary>
        public void DeleteAllRecords(long groupId, bool groupColored)
        {
            ContentWillBeChanged?.Invoke(this, null);
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                DeleteAllRecords(conn, groupId, groupColored);
            });
            ContentHasBeenChanged?.Invoke(this, null);
        }

        private void DeleteAllRecords(SQLiteConnection conn, long groupId, bool groupColored)
        {
            // The row IDs are read before the DELETE because afterwards there is nothing left to
            // read. The list stays null when the group is uncoloured or journaling is off, and the
            // check in the loop below skips it in exactly those cases.
            IList<long> removedObjects = null;
            if (groupColored && IsJournalAllowed())
            {
                removedObjects = GetObjectIDsByQuery($"SELECT ID FROM {TableName} WHERE DynamicFilterID = ?", groupId);
            }
            // The command comes from the base class's command cache rather than from conn, so it
            // is disposed through the cache slot.
            using (var command = GetSQLiteCommand($"DELETE FROM {TableName} where DynamicFilterID = ?"))
            {
                SQLiteParameter param = new SQLiteParameter();
                param.Value = groupId;
                command.Object.Parameters.Add(param);
                command.Object.ExecuteNonQuery();
                if (groupColored && IsJournalAllowed())
                {
                    foreach (long id in removedObjects)
                    {
                        AddOperationToJournal(TableName, Journal.OperationType.Delete, id, null);
                    }
                }
            }
        }


        /// <summary>
        /// One parameterised command is reused for every ID. As in DeleteAllRecords, only the
        /// deletes of a coloured group are journaled.
        /// </summary>
        private void DeleteRecordsById(SQLiteConnection conn, bool groupColored, IEnumerable<long> ids)
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = $"DELETE FROM {TableName} where ID = ?";
                var param = new SQLiteParameter();
                command.Parameters.Add(param);

                foreach (var id in ids)
                {
                    // The same parameter object is bound to the command, so only its value changes
                    // on each pass; each delete is journaled right after it runs.
                    param.Value = id;
                    command.ExecuteNonQuery();
                    if (groupColored && IsJournalAllowed())
                    {
                        AddOperationToJournal(TableName, Journal.OperationType.Delete, id, null);
                    }
                }
            }
        }

        public void InsertPersonGroupList(long groupId, bool groupColored, IEnumerable<long> persons)
        {
            // The persons sequence is enumerated for the event arguments and again by the insert,
            // so it has to give the same items each time it is enumerated.
            ContentWillBeChanged?.Invoke(this, new ContentChangedArgs(persons));
            ExecuteCommandSync((connection) =>
            {
                if (connection == null)
                    return;
                InsertPersonGroupList(connection, groupId, groupColored, persons);
            });
            ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs(persons));
        }

        public void InsertPersonGroupListWithColorIndex(long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons)
        {
            // Only the person IDs (Item1) go into the event; the colour indexes (Item2) are not
            // passed on.
            ContentWillBeChanged?.Invoke(this, new ContentChangedArgs(persons.Select(pc => pc.Item1)));
            ExecuteCommandSync((connection) =>
            {
                if (connection == null)
                    return;
                InsertPersonGroupListWithColorIndex(connection, groupId, groupColored, persons);
            });
            ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs(persons.Select(pc => pc.Item1)));
        }

        /// <summary>
        /// Makes the stored (person, colour index) pairs of a group match the given list by
        /// deleting and inserting only the difference. Example: stored {(5,0)→row 11, (7,1)→row 12}
        /// and new [(7,1),(9,0)] give a delete of row 11, an insert of (9,0), and events carrying
        /// persons [5, 9].
        /// </summary>
        public void UpdatePersonGroupListWithColorIndex(long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons)
        {
            // Maps each stored (PersonID, ColorIndex) pair to its row ID, so a pair to be removed
            // can be deleted by primary key.
            Dictionary<Tuple<long, long>, long> currentPersons = new Dictionary<Tuple<long, long>, long>();
            ExecuteCommandSync((connection) =>
            {
                if (connection == null)
                    return;
                // The read and the write run in two separate ExecuteCommandSync calls, so the diff
                // is worked out outside any connection work.
                PersonsWithColorIndex(connection, groupId, currentPersons);
            });
            var newPersons = persons.ToList();
            // Tuple compares by value, so a pair with the same person but a different colour index
            // counts as a removal plus an insert, not as an update.
            var toRemovePersons = currentPersons.Keys.Except(newPersons).ToList();
            var toInsertPersons = newPersons.Where(tuple => !currentPersons.ContainsKey(tuple)).ToList();
            // A person whose colour changes shows up twice in this list, once from the removals
            // and once from the inserts.
            var changedPersons = toRemovePersons.Select(tuple => tuple.Item1).Concat(toInsertPersons.Select(tuple => tuple.Item1)).ToList();
            // Events are raised only when something actually changes; an identical list causes no
            // events and no writes.
            if (changedPersons.Count > 0)
            {
                ContentWillBeChanged?.Invoke(this, new ContentChangedArgs(changedPersons));
            }
            ExecuteCommandSync((connection) =>
            {
                if (connection == null)
                    return;
                if (toRemovePersons.Count > 0)
                {
                    // Row IDs are looked up lazily in currentPersons while DeleteRecordsById
                    // enumerates them.
                    DeleteRecordsById(connection, groupColored, toRemovePersons.Select(tuple => currentPersons[tuple]));
                }
                if (toInsertPersons.Count > 0)
                {
                    InsertPersonGroupListWithColorIndex(connection, groupId, groupColored, toInsertPersons);
                }
            });
            if (changedPersons.Count > 0)
            {
                ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs(changedPersons));
            }
        }

        /// <summary>
        /// Returns every person ID in the group, one entry per row, so a person stored with two
        /// colour indexes appears twice.
        /// </summary>
        public IEnumerable<long> Persons(long groupId)
        {
            List<long> resultPersons = new List<long>();
            ExecuteCommandSync((connection) => {
                if (connection == null)
                    return;
                Persons(connection, groupId, resultPersons);
            });
            return resultPersons;
        }

        /// <summary>
        /// Returns an empty list when no rows match or no connection is given.
        /// </summary>
        public IEnumerable<Tuple<long, long>> PersonsWithColorIndex(long groupId)
        {
            List<Tuple<long, long>> resultPersons = new List<Tuple<long, long>>();
            ExecuteCommandSync((connection) => {
                if (connection == null)
                    return;
                PersonsWithColorIndex(connection, groupId, resultPersons);
            });
            return resultPersons;
        }

        /// <summary>
        /// Counts every row of the group across all colour indexes; it stays 0 when there is no
        /// connection or the scalar is null or DBNull.
        /// </summary>
        public long GetCount(long groupId)
        {
            long res = 0;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                var cmdText = $"SELECT count() FROM {TableName} WHERE DynamicFilterID = @groupId";
                using (var command = GetSQLiteCommand(cmdText))
                {
                    var param = new SQLiteParameter("@groupId");
                    param.Value = groupId;
                    command.Object.Parameters.Add(param);
                    var countValue = command.Object.ExecuteScalar();
                    if (countValue != null && !DBNull.Value.Equals(countValue))
                        res = countValue.ToInt64();
                }
            });
            return res;
        }

        /// <summary>
        /// Counts the rows of one group that have the given colour index. Both values are integers
        /// formatted straight into the SQL text rather than bound as parameters.
        /// </summary>
        public long GetCount(long groupId, int colorIndex)
        {
            long res = 0;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                using (var command = new SQLiteCommand($@"SELECT count() FROM {TableName} " +
                    $"WHERE ColorIndex = {colorIndex} AND DynamicFilterID = {groupId}", conn))
                {
                    var countValue = command.ExecuteScalar();
                    if (countValue != null && !DBNull.Value.Equals(countValue))
                        res = countValue.ToInt64();
                }
            });
            return res;
        }

        /// <summary>
        /// Touches no rows; it only writes a Delete journal entry for each of the group's rows,
        /// matching deletes that are journaled only for coloured groups.
        /// </summary>
        public void GroupColorRemoved(long groupId)
        {
            ExecuteCommandSync((conn) => {
                if (conn == null)
                    return;
                // With journaling off there is nothing to record, so the query is skipped.
                if (!IsJournalAllowed())
                    return;
                var ids = GetObjectIDsByQuery($@"SELECT ID FROM {TableName} WHERE DynamicFilterID = ?", groupId);
                foreach (var id in ids)
                {
                    AddOperationToJournal(TableName, Journal.OperationType.Delete, id, null);
                }
            });
        }

        /// <summary>
        /// Writes an Insert journal entry for each existing row of the group, including the row's
        /// full values, so the journal holds rows that were inserted while the group was
        /// uncoloured.
        /// </summary>
        public void GroupColorSet(long groupId)
        {
            ExecuteCommandSync((conn) => {
                if (conn == null)
                    return;
                if (!IsJournalAllowed())
                    return;
                foreach (var obj in GetObjectsByFilter("DynamicFilterID = ?", groupId))
                {
                    AddOperationToJournal(TableName, Journal.OperationType.Insert, obj.ID, obj.AsDictionary());
                }
            });
        }

        /// <summary>
        /// Null PersonID values are skipped; the schema declares the column NOT NULL, so this only
        /// matters for data written outside that schema.
        /// </summary>
        private void Persons(SQLiteConnection connection, long groupId, List<long> persons)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT PersonID FROM {TableName} WHERE DynamicFilterID = ?";
                var param = new SQLiteParameter();
                param.Value = groupId;
                command.Parameters.Add(param);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                        {
                            persons.Add(reader.GetInt64(0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A row with a null PersonID is dropped, and a null ColorIndex is read as 0.
        /// </summary>
        private void PersonsWithColorIndex(SQLiteConnection connection, long groupId, List<Tuple<long, long>> persons)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT PersonID, ColorIndex FROM {TableName} WHERE DynamicFilterID = ?";
                var param = new SQLiteParameter();
                param.Value = groupId;
                command.Parameters.Add(param);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var personId = reader.GetValue(0).ToNInt64();
                        if (personId.HasValue)
                        {
                            var colorIndex = reader.GetValue(1).ToNInt64().GetValueOrDefault();
                            var t = new Tuple<long, long>(personId.Value, colorIndex);
                            persons.Add(t);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a dictionary keyed by (PersonID, ColorIndex) with the row ID as value.
        /// Dictionary.Add throws on a repeated key, which the table's unique constraint keeps from
        /// happening within one group.
        /// </summary>
        private void PersonsWithColorIndex(SQLiteConnection connection, long groupId, Dictionary<Tuple<long, long>, long> persons)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $"SELECT ID, PersonID, ColorIndex FROM {TableName} WHERE DynamicFilterID = ?";
                var param = new SQLiteParameter();
                param.Value = groupId;
                command.Parameters.Add(param);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var personId = reader.GetValue(1).ToNInt64();
                        if (personId.HasValue)
                        {
                            var id = reader.GetValue(0).ToInt64();
                            var colorIndex = reader.GetValue(2).ToNInt64().GetValueOrDefault();
                            persons.Add(Tuple.Create(personId.Value, colorIndex), id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts rows without a ColorIndex value, so each new row gets the column default 0.
        /// </summary>
        private void InsertPersonGroupList(SQLiteConnection conn, long groupId, bool groupColored, IEnumerable<long> persons)
        {
            // Batch path: used when journaling is off or the group is uncoloured, because no row
            // IDs need to be read back.
            if (!IsJournalAllowed(TableName) || !groupColored)
            {
                using (var trans = conn.BeginTransaction())
                {
                    // The helper calls the callback once per row; each call moves this enumerator
                    // one step and fills the parameters, and returning false ends the batch.
                    var pe = persons.GetEnumerator();
                    SQLiteHelpers.InsertBunchOfItemsCachedCommands(conn, TableName, 
                        new string[] { "DynamicFilterID", "PersonID" }, 
                        (sqlParams) =>
                    {
                        var res = pe.MoveNext();
                        if (res)
                        {
                            sqlParams[0].Value = groupId;
                            sqlParams[1].Value = pe.Current;
                        }
                        return res;
                    }, (cmdText) => GetSQLiteCommand(cmdText), false);
                    // Committing once means the whole batch is applied together; an exception
                    // before this point disposes the transaction without committing it.
                    trans.Commit();
                }
            }
            else
            {
                // Journal path: the trailing SELECT makes ExecuteScalar return the new row's ID,
                // which the journal entry needs.
                string cmdText = $"INSERT INTO {TableName} (DynamicFilterID, PersonID) VALUES (?, ?); select last_insert_rowid();";
                using (var command = GetSQLiteCommand(cmdText))
                {
                    var paramGroupId = new SQLiteParameter();
                    paramGroupId.Value = groupId;
                    command.Object.Parameters.Add(paramGroupId);
                    var paramPersonId = new SQLiteParameter(System.Data.DbType.Int64);
                    command.Object.Parameters.Add(paramPersonId);
                    var obj = new Dictionary<string, object>();
                    foreach (var person in persons)
                    {
                        paramPersonId.Value = person;
                        object resObj;
                        // A person whose insert raises a SQLiteException, such as a duplicate of
                        // an existing pair, is skipped: it gets no journal entry and the loop goes
                        // on.
                        try
                        {
                            resObj = command.Object.ExecuteScalar();
                        }
                        catch (SQLiteException)
                        {
                            continue;
                        }
                        // The statement ran but returned no ID, so the row cannot be journaled;
                        // this aborts the remaining inserts.
                        if (resObj == null || DBNull.Value.Equals(resObj))
                        {
                            throw new SQLiteException($"Couldn't insert row in table: {TableName}");
                        }
                        // The same dictionary instance is overwritten and passed to the journal
                        // for each row.
                        var id = resObj.ToInt64();
                        obj["ID"] = id;
                        obj["DynamicFilterID"] = groupId;
                        obj["PersonID"] = person;
                        AddOperationToJournal(TableName, Journal.OperationType.Insert, id, obj);
                    }
                }
            }
        }

        /// <summary>
        /// Same two paths as InsertPersonGroupList, but each item also supplies an explicit
        /// ColorIndex (Item2).
        /// </summary>
        private void InsertPersonGroupListWithColorIndex(SQLiteConnection conn, long groupId, bool groupColored, IEnumerable<Tuple<long, long>> persons)
        {
            if (!IsJournalAllowed(TableName) || !groupColored)
            {
                using (var trans = conn.BeginTransaction())
                {
                    // Each MoveNext call fills one row's three parameters: group, person (Item1)
                    // and colour index (Item2).
                    var pe = persons.GetEnumerator();
                    SQLiteHelpers.InsertBunchOfItemsCachedCommands(conn, TableName, 
                        new string[] { "DynamicFilterID", "PersonID", "ColorIndex" },
                        (sqlParams) =>
                        {
                            var res = pe.MoveNext();
                            if (res)
                            {
                                sqlParams[0].Value = groupId;
                                sqlParams[1].Value = pe.Current.Item1;
                                sqlParams[2].Value = pe.Current.Item2;
                            }
                            return res;
                        }, (cmdText) => GetSQLiteCommand(cmdText), false);
                    trans.Commit();
                }
            }
            else
            {
                // Three bound Int64 parameters; the group parameter is set once, while person and
                // colour are reset for each item.
                string cmdText = $"INSERT INTO {TableName} (DynamicFilterID, PersonID, ColorIndex) VALUES (?, ?, ?);select last_insert_rowid();";
                using (var command = GetSQLiteCommand(cmdText))
                {
                    var paramGroupId = new SQLiteParameter(System.Data.DbType.Int64);
                    paramGroupId.Value = groupId;
                    command.Object.Parameters.Add(paramGroupId);
                    var paramPersonId = new SQLiteParameter(System.Data.DbType.Int64);
                    command.Object.Parameters.Add(paramPersonId);
                    var paramColorIdx = new SQLiteParameter(System.Data.DbType.Int64);
                    command.Object.Parameters.Add(paramColorIdx);
                    
                    var obj = new Dictionary<string, object>();
                    foreach (var person in persons)
                    {
                        paramPersonId.Value = person.Item1;
                        paramColorIdx.Value = person.Item2;
                        object resObj;
                        // As in InsertPersonGroupList, an item that fails with SQLiteException,
                        // for example because its (group, person, colour) triple already exists,
                        // is skipped without a journal entry.
                        try
                        {
                            resObj = command.Object.ExecuteScalar();
                        }
                        catch (SQLiteException)
                        {
                            continue;
                        }
                        if (resObj == null || DBNull.Value.Equals(resObj))
                        {
                            throw new SQLiteException($"Couldn't insert row in table: {TableName}");
                        }
                        var id = resObj.ToInt64();
                        obj["ID"] = id;
                        obj["DynamicFilterID"] = groupId;
                        obj["PersonID"] = person.Item1;
                        obj["ColorIndex"] = person.Item2;
                        AddOperationToJournal(TableName, Journal.OperationType.Insert, id, obj);
                    }
                }
            }
        }

        /// <summary>
        /// An iterator: the command and reader stay open until the caller has enumerated to the end
        /// or disposed the enumerator, so the connection has to stay usable for that long.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> GetQueryResultAsDictionary(SQLiteConnection connection, string query)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = query;
                using (var reader = cmd.ExecuteReader())
                {
                    // Column names are read once, on the first row; the Lazy keeps an empty result
                    // set from touching them at all.
                    var fields = new Lazy<IEnumerable<string>>(() =>
                        Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList());
                    // Each row becomes a new dictionary that maps column name to raw value, with
                    // DBNull left as it is.
                    while (reader.Read())
                        yield return fields.Value.ToDictionary(@field => @field, @field => reader[@field]);
                }
            }
        }

        void ISlimDataObjectProvider.SaveObject(long id, IDictionary<string, object> changedValues)
        {
            //Not supported.
        }

        void ISlimDataObjectProvider.SaveObject(IDictionary<string, object> currentValues, IDictionary<string, object> changedValues)
        {
            //Not supported.
        }

        public override void RemoveObject(long objectID)
        {
            // The colour index and the person are read before the base class removes the row,
            // because afterwards the row is gone.
            long? colorIndex = null;
            // Stays 0 when the row does not exist or no connection is given, and the events then
            // carry person 0.
            long personID = 0;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                using (var command = GetSQLiteCommand($"SELECT ColorIndex FROM {TableName} WHERE ID = ?"))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = objectID });
                    var value = command.Object.ExecuteScalar();
                    colorIndex = value.FromDbToNInt64();
                }
                using (var command = GetSQLiteCommand($"SELECT PersonID FROM {TableName} WHERE ID = ?"))
                {
                    command.Object.Parameters.Add(new SQLiteParameter { Value = objectID });
                    personID = command.Object.ExecuteScalar().FromDbToNInt64().GetValueOrDefault();
                }
            });
            // The events are raised outside ExecuteCommandSync, around the base class's own
            // removal.
            ContentWillBeChanged?.Invoke(this, new ContentChangedArgs(personID));
            base.RemoveObject(objectID);
            ContentHasBeenChanged?.Invoke(this, new ContentChangedArgs(personID));
        }

        void ISlimDataObjectProvider.RemoveObject(IDictionary<string, object> content)
        {
            //Not supported.
        }

        /// <summary>
        /// Runs the lookup on a thread-pool task. The continuation unwraps a fault so that awaiting
        /// the task throws the original exception instead of an AggregateException, and it returns
        /// null when no connection was given.
        /// </summary>
        public Task<List<(long, long)>> GetColorsForPersonAsync(long personID, CancellationToken ct = default)
        {
            List<(long, long)> colors = null;
            return Task.Run(() => {
                ExecuteCommandSync((conn) =>
                {
                    if (conn == null)
                        return;
                    // Checked after a connection has been obtained, so a cancellation that comes
                    // while waiting for the connection still stops the query.
                    ct.ThrowIfCancellationRequested();
                    colors = GetColorsForPerson(conn, personID, ct);
                });
            }, ct).ContinueWith(prevTsk =>
            {
                // A cancelled first task is not Faulted, so it falls through and returns colors,
                // which is still null.
                if (prevTsk.Status == TaskStatus.Faulted)
                    throw prevTsk.Exception?.InnerException ?? prevTsk.Exception;

                return colors;
            }, ct);
        }

        /// <summary>
        /// Returns null, not an empty list, when no connection is given; callers need to tell the
        /// two apart.
        /// </summary>
        public List<(long, long)> GetColorsForPerson(long personID)
        {
            List<(long, long)> colors = null;
            ExecuteCommandSync((conn) =>
            {
                if (conn == null)
                    return;
                colors = GetColorsForPerson(conn, personID);
            });
            return colors;

        }

        /// <summary>
        /// Lists every (group ID, colour index) pair the person has, sorted by group and then
        /// colour.
        /// </summary>
        private List<(long, long)> GetColorsForPerson(SQLiteConnection conn, long personID, CancellationToken ct = default)
        {
            var result = new List<(long, long)>();
            // The person index created in the schema serves this WHERE clause.
            var cmdText = $@"SELECT DynamicFilterID, ColorIndex FROM {TableName} WHERE PersonID = ? ORDER BY DynamicFilterID, ColorIndex";
            using (ICacheSlot<SQLiteCommand> command = GetSQLiteCommand(cmdText))
            {
                command.Object.CommandText = cmdText;
                command.Object.Parameters.Add(new SQLiteParameter { Value = personID });
                using (var reader = command.Object.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var groupId = reader.GetValue(0).ToInt64();
                        // Read as a 32-bit value and widened into the tuple's long field.
                        var colorIndex = reader.GetValue(1).ToInt32();
                        result.Add((groupId, colorIndex));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Listeners get the person IDs affected by an insert, an update or a single removal; for
        /// DeleteAllRecords the argument is null.
        /// </summary>
        public event EventHandler<ContentChangedArgs> ContentWillBeChanged;
        public event EventHandler<ContentChangedArgs> ContentHasBeenChanged;

        /// <summary>
        /// Copies into a temporary table only the rows whose group has a non-empty Colors value in
        /// the DynamicFilter table, and returns a handle that drops that table when disposed.
        /// </summary>
        public IDisposable CreateTemporaryTableWithOnlyColoredRecords(out string tempTableName, bool useLongQueue = false)
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so the name is a plain
            // identifier and does not clash with another call's table.
            string tmpTableName = TableName + "_" + Guid.NewGuid().ToString("N");
            tempTableName = tmpTableName;
            // The chosen executor is captured and reused for the drop, so both statements go
            // through the same queue.
            Action<Action<SQLiteConnection>> executor = useLongQueue ? (Action<Action<SQLiteConnection>>)ExecuteCommandByLongQueueSync : ExecuteCommandSync;
            executor((SQLiteConnection conn) =>
            {
                if (conn == null)
                    return;
                // A SQLite TEMP table is visible only on the connection that created it, so
                // queries against it have to run on that connection.
                using (SQLiteCommand command = new SQLiteCommand($"CREATE TEMP TABLE {tmpTableName} AS SELECT {TableName}.* FROM {TableName} " +
                      $"      JOIN DynamicFilter ON {TableName}.DynamicFilterID = DynamicFilter.ID " +
                      "      WHERE DynamicFilter.Colors IS NOT NULL AND LENGTH(DynamicFilter.Colors) > 0", conn))
                {
                    command.ExecuteNonQuery();
                }
            });

            // Disposing the handle runs DROP TABLE IF EXISTS, so disposing it more than once does
            // no harm.
            return new DelegateDisposableEntity(() =>
            {
                executor((conn) =>
                {
                    if (conn == null)
                        return;
                    using (SQLiteCommand command = new SQLiteCommand($"DROP TABLE IF EXISTS {tmpTableName}", conn))
                    {
                        command.ExecuteNonQuery();
                    }
                });
            });
        }


        #endregion

    }

}
