using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Data.Common;

namespace FTM.Data.DF.SQLiteImpl.Sync
{
    /// <summary>
    /// Artifact synchronization data provider implementation (SQLite version).
    /// </summary>
    internal class SQLSyncArtifactProvider : SQLSyncProvider, ISyncArtifactProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SQLSyncArtifactProvider" /> class.
        /// </summary>
        /// <param name="dbQueue">Database queue.</param>
        /// <param name="journalProvider">Sqlite journal provider.</param>
        public SQLSyncArtifactProvider(IDatabaseQueue dbQueue, ISQLiteJournalProvider journalProvider)
            : base(dbQueue, journalProvider)
        {
        }

        /// <summary>
        /// Gets the table name for the given provider.
        /// </summary>
        /// <returns>The table name for the provider.</returns>
        public override string TableName
        {
            get { return "Sync_Artifact"; }
        }

        /// <summary>
        /// Gets the data table name for the given provider.
        /// </summary>
        /// <returns>The data table used by the journal provider to get object details.</returns>
        protected override string GetDataTableName
        {
            get { return "MediaFile"; }
        }

        /// <summary>
        /// Adds an artifact to the table.
        /// </summary>
        /// <param name="ftmId">The FTM identifier.</param>
        /// <param name="amtId">The AMT identifier.</param>
        /// <param name="size">The size of the artifact.</param>
        /// <param name="ftmWID">The FTM watermark identifier.</param>
        /// <param name="name">File name on FTM DB.</param>
        /// <param name="date">File date on FTM DB.</param>
        /// <param name="description">File description on FTM DB.</param>
        /// <param name="width">File width (PX).</param>
        /// <param name="height">File height (PX).</param>
        /// <param name="createDate">The create date.</param>
        /// <param name="modifyDate">The modify date.</param>
        public void AddArtifact(string ftmId, string amtId, long size, long? ftmWID, string name, string date, string description, long? width, long? height, DateTime createDate, DateTime modifyDate)
        {
            // VerifyDates takes both dates by reference. Whatever it leaves in them is what gets
            // inserted and what the journal records, so it has to run before both.
            VerifyDates(ref createDate, ref modifyDate);

            this.ExecuteCommandSync(conn =>
            {
                // With no connection the method returns silently: no row is inserted, nothing is
                // journaled and the caller gets no error.
                if (conn == null)
                    return;

                string insertQuery = "INSERT INTO " + TableName + " (FtmId, AmtId, Size, CreateDate, ModifyDate, FtmWID, FtmFileCaption, FtmFileDescription, FtmFileDate, AmtWidth, AmtHeight)" +
                                     " VALUES( @ftmId, @amtId, @size, @createDate, @modifyDate, @ftmWid, @ftmFileCaption, @ftmFileDescription, @ftmFileDate, @amtWidth, @amtHeight );";

                // Read once so that the query shape and the journal step below agree. Re-reading
                // it after the insert could journal an insert whose row ID was never selected.
                bool isJournalAllowed = this.IsJournalAllowed();
                if (isJournalAllowed)
                {
                    // Appending this second statement makes ExecuteScalar return the new row's ID.
                    // Without journaling the insert runs alone and the scalar result is not used.
                    insertQuery += ";select last_insert_rowid()";
                }

                using (var insertCommandSlot = GetSQLiteCommand(insertQuery))
                {
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@size", size));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDate));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmWid", ftmWID));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmFileCaption", name));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmFileDescription", description));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmFileDate", date));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtWidth", width));
                    insertCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtHeight", height));

                    object result = insertCommandSlot.Object.ExecuteScalar();

                    if (isJournalAllowed)
                    {
                        // Add the inserted value to journal
                        var id = result.FromDbToNInt64();

                        // The entry is keyed by the new row ID, and id.Value relies on the
                        // appended select having returned it. The dictionary lists every inserted
                        // column by name, including ID itself, with keys mirroring the INSERT
                        // column names.
                        AddOperationToJournal(
                            OperationType.Insert,
                            id.Value,
                            new Dictionary<string, object>()
                                {
                                    { "ID", id },
                                    { "FtmId", ftmId },
                                    { "AmtId", amtId },
                                    { "Size", size },
                                    { "CreateDate", createDate },
                                    { "ModifyDate", modifyDate },
                                    { "FtmWID", ftmWID },
                                    { "FtmFileCaption", name },
                                    { "FtmFileDate", date },
                                    { "FtmFileDescription", description },
                                    { "AmtWidth", width },
                                    { "AmtHeight", height }});
                    }
                }
            });
        }

        /// <summary>
        /// Gets all the artifacts.
        /// </summary>
        /// <returns>Returns the list of all artifacts.</returns>
        public List<Artifact> GetAllArtifacts()
        {
            List<Artifact> res = new List<Artifact>();

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // The column order fixes the ordinals GetArtifactFromReader reads, from 0 for
                // FtmId to 8 for FtmFileDate. This list, the one in GetArtifactsByAmtID and the
                // reader must change together.
                string query = "SELECT FtmId, AmtID, Size, FtmWID, AmtWidth, AmtHeight, FtmFileCaption, FtmFileDescription, FtmFileDate FROM " + TableName;
                using (var commandSlot = GetSQLiteCommand(query))
                using (DbDataReader reader = commandSlot.Object.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The cast is needed because GetArtifactFromReader takes the SQLite reader
                        // type, while the reader is held as DbDataReader here.
                        res.Add(this.GetArtifactFromReader((SQLiteDataReader)reader));
                    }
                }
            });

            return res;
        }


        #region GetArtifacts methods

        /// <summary>
        /// Gets the artifact from a given data reader.
        /// </summary>
        /// <param name="reader">The reader with data.</param>
        /// <returns>The artifact found on the reader.</returns>
        private Artifact GetArtifactFromReader(SQLiteDataReader reader)
        {
            // FtmWID, AmtWidth and AmtHeight may be NULL and then become null. FtmId, AmtId and
            // Size are read without a NULL check, so those columns are expected to hold values.
            long? ftmWid = null;
            if (!DBNull.Value.Equals(reader[3]))
            {
                ftmWid = reader.GetInt64(3);
            }

            long? amtWidth = null;
            if (!DBNull.Value.Equals(reader[4]))
            {
                amtWidth = reader.GetInt64(4);
            }

            long? amtHeight = null;
            if (!DBNull.Value.Equals(reader[5]))
            {
                amtHeight = reader.GetInt64(5);
            }

            // NULL caption, description and date come back as string.Empty here, whereas
            // GetItemFtmIdWithWID returns a null caption.
            return new Artifact
            {
                FtmId = reader.GetString(0),
                AmtId = reader.GetString(1),
                Size = reader.GetInt64(2),
                FtmWid = ftmWid,
                AmtWidth = amtWidth,
                AmtHeight = amtHeight,
                FtmFileCaption = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                FtmFileDescription = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                FtmFileDate = reader.IsDBNull(8) ? string.Empty : reader.GetString(8)
            };
        }

        /// <summary>
        /// Gets the artifact referencing a given asset manager media.
        /// </summary>
        /// <param name="amtId">The asset manager media id to consider.</param>
        /// <returns>The artifacts referencing the given AMT media.</returns>
        public Artifact GetArtifactsByAmtID(string amtId)
        {
            Artifact res = null;

            // A null or empty ID returns null without querying the database.
            if (string.IsNullOrEmpty(amtId))
            {
                return res;
            }

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                string query = "SELECT FtmId, AmtID, Size, FtmWID, AmtWidth, AmtHeight, FtmFileCaption, FtmFileDescription, FtmFileDate FROM " + TableName + " WHERE AmtID = ?";
                var commandSlot = GetSQLiteCommand(query);
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = amtId });

                using (SQLiteDataReader reader = commandSlot.Object.ExecuteReader())
                {
                    // Only the first matching row is read. If several rows share the AmtID, which
                    // one is returned is not fixed, because the query has no ORDER BY.
                    if (reader.Read())
                    {
                        res = this.GetArtifactFromReader(reader);
                    }
                }
            });

            return res;
        }
        #endregion

        /// <summary>
        /// Updates the AMT ID and the other properties of the artifact with the given FTM ID.
        /// </summary>
        /// <param name="ftmId">The FTM number.</param>
        /// <param name="amtId">The AMT number.</param>
        /// <param name="size">Artifact size.</param>
        /// <param name="ftmWID">Artifact wid.</param>
        /// <param name="name">File name on FTM DB.</param>
        /// <param name="date">File date on FTM DB.</param>
        /// <param name="description">File description on FTM DB.</param>
        /// <param name="width">File width (PX).</param>
        /// <param name="height">File height (PX).</param>
        /// <param name="createDate">The create date.</param>
        /// <param name="modifyDate">The modify date.</param>
        public void UpdateArtifactAmtIDForClientID(string ftmId, string amtId, long size, long? ftmWID, string name, string date, string description, long? width, long? height, DateTime createDate, DateTime modifyDate)
        {
            VerifyDates(ref createDate, ref modifyDate);

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // The IDs are collected before the update, and ToList runs the query now. FtmId is
                // the filter and is not changed, so the matched set is the same before and after
                // the update.
                IEnumerable<long> impactedJournalIds = Enumerable.Empty<long>();

                if (this.IsJournalAllowed())
                {
                    impactedJournalIds = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE FtmId = ?", ftmId).ToList();
                }

                // FtmId is the key and is not set. If no row has this FtmId, nothing is updated,
                // nothing is journaled and no row is added; the caller is not told.
                string updateQuery = "Update " + TableName +
                        " SET AmtId = @amtId, Size = @size" +
                        " , CreateDate = @createDate, ModifyDate = @modifyDate, FtmWID = @ftmWid" +
                        ", FtmFileCaption = @ftmFileCaption , FtmFileDescription = @ftmFileDescription, FtmFileDate = @ftmFileDate" +
                        ", AmtWidth = @amtWidth, AmtHeight = @amtHeight WHERE FtmId = @ftmId;";

                using (var updateCommandSlot = this.GetSQLiteCommand(updateQuery))
                {
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmId", ftmId));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtId", amtId));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@size", size));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@createDate", createDate));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@modifyDate", modifyDate));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmWid", ftmWID));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmFileCaption", name));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmFileDescription", description));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@ftmFileDate", date));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtWidth", width));
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter("@amtHeight", height));

                    // ExecuteScalar only runs the statement here. Its result and the affected row
                    // count are ignored.
                    updateCommandSlot.Object.ExecuteScalar();

                    // Add updated entries to journal
                    if (this.IsJournalAllowed())
                    {
                        // One dictionary is shared by every journal entry, so each matched row
                        // records the same new values. FtmId is left out because it does not
                        // change.
                        var impactedValues = new Dictionary<string, object>()
                            {
                                { "AmtId", amtId },
                                { "Size", size},
                                { "CreateDate", createDate},
                                { "ModifyDate", modifyDate},
                                { "FtmWID", ftmWID},
                                { "FtmFileCaption", name},
                                { "FtmFileDate", date},
                                { "FtmFileDescription", description},
                                { "AmtWidth", width},
                                { "AmtHeight", height}
                            };

                        foreach (long id in impactedJournalIds)
                        {
                            AddOperationToJournal(OperationType.Update, id, impactedValues);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Updates the FTM ID value for a given artifact.
        /// </summary>
        /// <param name="currentFtmId">The current FTM ID.</param>
        /// <param name="newFtmId">The new FTM ID.</param>
        /// <returns>true when value was updated, false otherwise.</returns>
        public bool UpdateArtifactFtmId(string currentFtmId, string newFtmId)
        {
            int res = 0;

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                IEnumerable<long> impactedJournalIds = Enumerable.Empty<long>();

                // The row IDs must be captured before the update. Afterwards no row has
                // currentFtmId any more, so a query run later would find nothing to journal.
                // ToList forces the query to run now rather than when the journal loop enumerates
                // it.
                if (this.IsJournalAllowed())
                {
                    // Get the ids of impacted values
                    impactedJournalIds = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE FtmId = ?", currentFtmId).ToList();
                }

                string updateQuery = "UPDATE " + TableName + " SET FtmId = ? WHERE FtmId = ?";
                using (var updateCommandSlot = this.GetSQLiteCommand(updateQuery))
                {
                    // The parameters are positional. The new ID fills the SET placeholder and must
                    // come first; the current ID fills the WHERE placeholder.
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter { Value = newFtmId });
                    updateCommandSlot.Object.Parameters.Add(new SQLiteParameter { Value = currentFtmId });

                    res = updateCommandSlot.Object.ExecuteNonQuery();
                }

                // Add updated entries to journal
                if (this.IsJournalAllowed())
                {
                    // Only FtmId is journaled, keyed by the row IDs captured before the update.
                    var impactedValues = new Dictionary<string, object>() { { "FtmId", newFtmId } };

                    foreach (long id in impactedJournalIds)
                    {
                        AddOperationToJournal(OperationType.Update, id, impactedValues);
                    }
                }
            });

            // True when at least one row changed; several rows can share the same FtmId. With no
            // connection res stays 0 and false is returned.
            return res > 0;
        }

        /// <summary>
        /// Deletes the artifact from the DB for a given AMT id.
        /// </summary>
        /// <param name="amtId">The amt id of the artifact to remove.</param>
        public void DeleteArtifact(string amtId)
        {
            DeleteItemByValue(amtId, "DELETE FROM {0} WHERE AmtId = ?");
        }

        /// <summary>
        /// Gets the FTM ID for a given artifact, using the AMT identificator.
        /// </summary>
        /// <param name="amtId">The AMT ID for looking for FTM's ID.</param>
        /// <returns>The tuple with FTM ID, watermark ID and file caption for the given AMT ID.</returns>
        public Tuple<string, long?, string> GetItemFtmIdWithWID(string amtId)
        {
            Tuple<string, long?, string> result = null;
            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                string query = "SELECT FtmID, FtmWID, FtmFileCaption FROM " + TableName + " WHERE AmtID = ?";
                using (var commandSlot = GetSQLiteCommand(query))
                {
                    SQLiteParameter parameter = new SQLiteParameter { Value = amtId };
                    commandSlot.Object.Parameters.Add(parameter);

                    using (SQLiteDataReader reader = commandSlot.Object.ExecuteReader())
                    {
                        // Every matching row overwrites result, so when several rows share the
                        // AmtID the last one read wins. With no match, or with no connection, the
                        // method returns null.
                        while (reader.Read())
                        {
                            long? watermarkId = null;
                            if (!DBNull.Value.Equals(reader[1]))
                            {
                                watermarkId = reader.GetInt64(1);
                            }

                            // Unlike GetArtifactFromReader, a NULL caption stays null here instead
                            // of becoming string.Empty.
                            string caption = null;
                            if (!DBNull.Value.Equals(reader[2]))
                            {
                                caption = reader.GetString(2);
                            }

                            result = new Tuple<string, long?, string>(
                                reader.GetString(0),
                                watermarkId,
                                caption);
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Gets the watermark ID for a given artifact, using the FTM identificator.
        /// </summary>
        /// <param name="ftmId">The FTM ID to look for.</param>
        /// <returns>The watermark ID for a given FTM ID.</returns>
        public long? GetArtifactWatermarkIDByFtmID(string ftmId)
        {
            long? res = null;
            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                string query = "SELECT FtmWID FROM " + TableName + " WHERE FtmID = ?";
                using (var commandSlot = this.GetSQLiteCommand(query))
                {
                    var parameter = new SQLiteParameter { Value = ftmId };
                    commandSlot.Object.Parameters.Add(parameter);

                    using (SQLiteDataReader reader = commandSlot.Object.ExecuteReader())
                    {
                        // A later row with a NULL FtmWID does not clear an earlier value. The
                        // result is the watermark of the last row read that has one, or null if
                        // none does.
                        while (reader.Read())
                        {
                            if (!DBNull.Value.Equals(reader[0]))
                            {
                                res = reader.GetInt64(0);
                            }
                        }
                    }
                }
            });

            return res;
        }

        /// <summary>
        /// Updates the Artifact Data for a given ftmID.
        /// </summary>
        /// <param name="FtmId">The ftmID for the AMT media.</param>
        /// <param name="name">File name on FTM DB.</param>
        /// <param name="date">File date on FTM DB.</param>
        /// <param name="description">File description on FTM DB.</param>
        /// <param name="ftmWID">Artifact wid.</param>
        /// <returns>True if the update was done.</returns>
        public bool UpdateArtifactDataUsingFTMID(string FtmId, string name, string date, string description, long? ftmWID = null)
        {
            // The filter text is concatenated into the SQL, so it must be a fixed clause with
            // exactly one placeholder. UpdateArtifactData binds that placeholder last.
            return this.UpdateArtifactData("FtmId = ?", FtmId, name, date, description, ftmWID);
        }

        /// <summary>
        /// Updates the Artifact Data for a given amtID.
        /// </summary>
        /// <param name="AmtId">The amtID for the AMT media.</param>
        /// <param name="name">File name on FTM DB.</param>
        /// <param name="date">File date on FTM DB.</param>
        /// <param name="description">File description on FTM DB.</param>
        /// <param name="ftmWID">Artifact wid.</param>
        /// <returns>True if the update was done.</returns>
        public bool UpdateArtifactDataUsingAMTID(string AmtId, string name, string date, string description, long? ftmWID = null)
        {
            // Same rule as the FtmId overload: one fixed clause with a single placeholder, bound
            // after the SET values.
            return this.UpdateArtifactData("AmtId = ?", AmtId, name, date, description, ftmWID);
        }

        /// <summary>
        /// Updates the Artifact Data for the artifacts matching a given filter.
        /// </summary>
        /// <param name="Filter">The where filter to consider.</param>
        /// <param name="FilterParameter">The filter parameter.</param>
        /// <param name="name">File name on FTM DB.</param>
        /// <param name="date">File date on FTM DB.</param>
        /// <param name="description">File description on FTM DB.</param>
        /// <param name="ftmWID">Artifact wid.</param>
        /// <returns>True if the update was done.</returns>
        private bool UpdateArtifactData(string Filter, string FilterParameter, string name, string date, string description, long? ftmWID)
        {
            int res = 0;

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                IEnumerable<long> impactedJournalIds = Enumerable.Empty<long>();

                if (this.IsJournalAllowed())
                {
                    // Get the ids of impacted values
                    impactedJournalIds = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE " + Filter, FilterParameter).ToList();
                }

                // Placeholders are positional and follow the SET order: watermark, caption,
                // description, date, then the filter value. This differs from the method's
                // parameter order, where date comes before description, so binding follows the SQL
                // and not the signature.
                string query = "UPDATE " + TableName + " SET FtmWID = ?, FtmFileCaption = ?, FtmFileDescription = ?, FtmFileDate = ? WHERE " + Filter;
                var commandSlot = this.GetSQLiteCommand(query);
                // ftmWID is always written. The public overloads called without it store their
                // null default rather than keeping the existing watermark.
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = ftmWID });
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = name });
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = description });
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = date });
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = FilterParameter });
                // Holds the number of changed rows; the filter may match more than one.
                res = commandSlot.Object.ExecuteNonQuery();

                // Add updated entries to journal
                if (this.IsJournalAllowed())
                {
                    var impactedValues = new Dictionary<string, object>()
                            {
                                { "FtmWID", ftmWID},
                                { "FtmFileCaption", name},
                                { "FtmFileDate", date},
                                { "FtmFileDescription", description}
                            };

                    foreach (long id in impactedJournalIds)
                    {
                        AddOperationToJournal(OperationType.Update, id, impactedValues);
                    }
                }
            });

            return res > 0;
        }

        /// <summary>
        /// Updates the width and heigth of an existing artifact with a given AmtId.
        /// </summary>
        /// <param name="amtId">The amtID for the AMT media.</param>
        /// <param name="width">Artifact width.</param>
        /// <param name="height">Artifact height.</param>
        /// <returns>True if the update was done.</returns>
        public bool UpdateArtifactDataByAmtIDWithHeightAndHeight(string amtId, long width, long height)
        {
            // Stays 0 when there is no connection or no row has this AmtId, so false is returned.
            int res = 0;

            this.ExecuteCommandSync(conn =>
            {
                if (conn == null)
                    return;

                // Captured before the update. AmtId is not changed, so these are exactly the rows
                // the update touches.
                IEnumerable<long> impactedJournalIds = Enumerable.Empty<long>();

                if (this.IsJournalAllowed())
                {
                    // Get the ids of impacted values
                    impactedJournalIds = EnumerateIdsByQuery("SELECT ID FROM " + TableName + " WHERE AmtId = ?", amtId).ToList();
                }

                // Positional placeholders: width, then height, then the AmtId filter.
                string query = "UPDATE " + TableName + " SET AmtWidth = ?, AmtHeight = ? WHERE AmtId = ?";
                var commandSlot = this.GetSQLiteCommand(query);
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = width });
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = height });
                commandSlot.Object.Parameters.Add(new SQLiteParameter { Value = amtId });
                res = commandSlot.Object.ExecuteNonQuery();

                // Add updated entries to journal
                if (this.IsJournalAllowed())
                {
                    var impactedValues = new Dictionary<string, object>()
                            {
                                { "AmtWidth", width},
                                { "AmtHeight", height}
                            };

                    foreach (long id in impactedJournalIds)
                    {
                        AddOperationToJournal(OperationType.Update, id, impactedValues);
                    }
                }
            });

            return res > 0;
        }
    }
}
