/*
 * Keeps the Sync_FactDelete table, where each row ties an FtmId and an AmtId to an owner id, and
 * runs all its work through the base provider's queued connections. AddFact first removes any row
 * that shares either id and then inserts the new one. When journaling is allowed, AddFact logs the
 * insert under the new rowid, and DeleteAll gathers row ids before it deletes so that each removal
 * can be logged. Reading by owner comes in a sync form and an async form that share one
 * implementation. Each queued delegate does nothing if it is handed a null connection.
 */
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    internal class SQLSyncFactDeleteProvider : SQLSyncProvider, ISyncFactDeleteProvider
    {
        public SQLSyncFactDeleteProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider) { }

        public override string TableName => "Sync_FactDelete";

        public void AddFact(string ftmId, string amtId, long ownerId)
        {
            // The order amtId, ftmId matches the placeholders AmtId = ? OR FtmId = ? in the delete
            // query, so a row that matches either id is removed and at most one row per id
            // survives.
            var idsArray = new object[] { amtId, ftmId };

            var query = "DELETE FROM {0} WHERE AmtId = ? OR FtmId = ?";
            // The parameters are checked once, before the work is queued, so inside the delegate
            // the delete uses the variant that skips the check.
            CheckParametersForDeleteItems(idsArray, query);

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                //Удаляем строчки с таким же идентификатором, если таковые имеются
                DeleteItemByValuesInternalWithoutCheckParameters(idsArray, query, conn);

                var ftmParam = new SQLiteParameter { Value = ftmId };
                var amtParam = new SQLiteParameter { Value = amtId };
                var ownerParam = new SQLiteParameter { Value = ownerId };

                //Добавить данные о событии
                var cmdText = "INSERT INTO " + this.TableName + " (FtmId, AmtId, OwnerId) values (?, ?, ?)";
                bool useJournal = this.IsJournalAllowed(null);
                if (useJournal)
                {
                    // Appending last_insert_rowid() makes ExecuteScalar return the ID of the
                    // inserted row, which the journal entry needs. Without journaling the scalar
                    // result is never read.
                    cmdText += ";select last_insert_rowid()";
                }
                using (var insertCmd = GetSQLiteCommand(cmdText))
                {
                    insertCmd.Object.Parameters.Add(ftmParam);
                    insertCmd.Object.Parameters.Add(amtParam);
                    insertCmd.Object.Parameters.Add(ownerParam);

                    var returnedId = insertCmd.Object.ExecuteScalar();

                    if (useJournal)
                    {
                        // The journal entry records the full inserted row, with its ID taken from
                        // the scalar, so the entry can be replayed.
                        var newId = returnedId.ToInt64();
                        //Добавить запись в журнал об изменении
                        this.AddOperationToJournal(OperationType.Insert, newId,
                            new Dictionary<string, object>()
                        {
                            { "ID", returnedId },
                            { "FtmId", ftmId },
                            { "AmtId", amtId },
                            { "OwnerId", ownerId }
                        });
                    }
                }
            });
        }

        public List<string> GetAmtIdByOwner(long ownerId)
        {
            List<string> res = null;
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // If the connection is null, the delegate returns early and res stays null, so
                // callers can get null even for an owner that has rows.
                res = this.GetAmtIdByOwnerAsyncImpl(conn, ownerId);
            });

            return res;
        }

        public async Task<List<string>> GetAmtIdByOwnerAsync(long ownerId)
        {
            List<string> res = null;
            await ExecuteCommandAsync(conn =>
            {
                if (conn == null)
                    return;

                res = this.GetAmtIdByOwnerAsyncImpl(conn, ownerId);
            });

            return res;
        }

        /// <summary>
        /// Returns null, not an empty list, when no row has this OwnerId. For example, an owner
        /// with no facts yields null, and an owner with two facts yields a list of two AmtId
        /// strings in reader order.
        /// </summary>
        private List<string> GetAmtIdByOwnerAsyncImpl(SQLiteConnection conn, long ownerId)
        {
            List<string> res = null;

            var cmdText = "SELECT AmtId FROM " + this.TableName + " WHERE OwnerId = ?";

            using (var selSlot = this.GetSQLiteCommand(cmdText))
            {
                var parameter = new SQLiteParameter { Value = ownerId };
                selSlot.Object.Parameters.Add(parameter);

                using (var reader = selSlot.Object.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        res = new List<string>();
                        do
                        {
                            res.Add(reader.GetString(0));
                        }
                        while (reader.Read());
                    }
                }
            }

            return res;
        }

        public void DeleteAll()
        {
            ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                //Если включен журнал изменения данных, то надо запомнить удаляемые записи (их ИД)
                IEnumerable<long> ids = Enumerable.Empty<long>();
                // The ids are read with ToList before the DELETE runs. A lazy enumeration would
                // only read the table after it had been emptied and would yield nothing to
                // journal.
                if (IsJournalAllowed(null))
                {
                    ids = this.EnumerateIdsByQuery("SELECT ID FROM " + this.TableName, null).ToList();
                }

                var cmdText = "DELETE FROM " + this.TableName;
                using (var selSlot = this.GetSQLiteCommand(cmdText))
                {
                    selSlot.Object.ExecuteNonQuery();
                }

                //Если включен журнал изменения данных, то в журнал надо записать удаления
                if (IsJournalAllowed(null))
                {
                    // Each captured id gets its own Delete entry with no column values, because
                    // the rows no longer exist to copy from.
                    foreach (var item in ids)
                    {
                        AddOperationToJournal(OperationType.Delete, item, null);
                    }
                }
            });
        }

        /// <summary>
        /// Удалим все фиксационные записи для переданного ИД справочника
        /// </summary>
        /// <param name="ownerId"></param>
        public void DeleteItemsByOwner(long ownerId)
        {
            // The owner id binds to the single placeholder, so every row for that owner is removed
            // in one statement through the base provider.
            base.DeleteItemByValue(ownerId, "DELETE FROM " + this.TableName + " WHERE OwnerId = ?");
        }
    }
}
