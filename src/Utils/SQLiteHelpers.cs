/*
 * Static helpers for working with SQLite through System.Data.SQLite. They load lists of values
 * into temporary tables with batched multi-row INSERT statements, read a table's CREATE text from
 * sqlite_master and strip or parse it, and query table and column metadata. They also open and
 * rekey password-protected databases, produce temp-trigger SQL, and copy tables. The insert paths
 * choose among 20-, 10- and 1-row statements by how many rows remain, reusing a fixed pool of
 * SQLiteParameter objects; when a command provider is passed it supplies those statements and
 * keeps ownership of them, and only commands built here are disposed here.
 * GetColumnsTextDescription feeds GetCollateFunctionNameForColumn, and GetCreationStatement
 * underlies both the column parsing and CreateTableCopy.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Shared;

namespace FTM.Data.DF.Utils
{
    public static class SQLiteHelpers
    {
        /// <summary>
        /// Replaces each '?' from left to right with the next parameter's ToString() text, with no
        /// quoting, escaping or binding; "Age &gt; ? AND Name = ?" with (30, "'Ann'") gives "Age
        /// &gt; 30 AND Name = 'Ann'", so text values must already carry their SQL quotes. Once no
        /// '?' remains the remaining parameters are ignored, and '?' marks left over after the last
        /// parameter stay in the result.
        /// </summary>
        [Obsolete("jdoe: Using of this method should be reworked to using SQLiteParameters")]
        public static string SetParamsToQuery(string query, params object[] parameters)
        {
            foreach (object param in parameters)
            {
                int firstQuestionPos = query.IndexOf('?');
                if (firstQuestionPos == -1)
                    break;

                query = query.Remove(firstQuestionPos, 1).Insert(firstQuestionPos, param.ToString());
            }

            return query;
        }

        /// <summary>
        /// With no provider this is just WriteListIntoTemporaryTable building and disposing its own
        /// commands; with one, the wrapper hands slot-backed commands to the write and disposes all
        /// of those slots when the using block ends, after both the inserts and the optional index
        /// have run.
        /// </summary>
        internal static void WriteListIntoTemporaryTableCachedCommands<T>(SQLiteConnection conn, IList<T> itemsToWrite, string tempTableName,
            Func<string, ICacheSlot<SQLiteCommand>> commandsProvider = null, bool createIndex = false, bool createPrimaryKey = false)
        {
            if (commandsProvider == null)
            {
                WriteListIntoTemporaryTable(conn, itemsToWrite, tempTableName, null, createIndex, createPrimaryKey);
                return;
            }
            using (var cachedCommandsProvider = new CachedCommandsProvider(commandsProvider))
            {
                WriteListIntoTemporaryTable(conn, itemsToWrite, tempTableName, cachedCommandsProvider.GetCommand, createIndex, createPrimaryKey);
            }
        }

        /// <summary>
        /// Creates a temporary one-column table if it is absent, loads itemsToWrite into it through
        /// InsertBunchOfItems, then optionally indexes the column. The column is TEXT when T is
        /// string and INTEGER for any other T; for T = int, name "T1" and createPrimaryKey true the
        /// statement is "CREATE TEMPORARY TABLE IF NOT EXISTS T1 (ID INTEGER PRIMARY KEY)". Because
        /// of IF NOT EXISTS a second call with the same name adds rows to the existing table, and
        /// with a primary key a value already present makes the insert fail.
        /// </summary>
        public static void WriteListIntoTemporaryTable<T>(this SQLiteConnection conn, IList<T> itemsToWrite, string tempTableName,
            Func<string, SQLiteCommand> commandsProvider = null, bool createIndex = false, bool createPrimaryKey = false)
        {
            using (var cmd = new SQLiteCommand(conn))
            {
                var type = "INTEGER";
                if (typeof(T) == typeof(string))
                {
                    type = "TEXT";
                }
                cmd.CommandText = "CREATE TEMPORARY TABLE IF NOT EXISTS " + tempTableName + " (ID " + type + " " + (createPrimaryKey ? "PRIMARY KEY" : string.Empty) + ")";
                cmd.ExecuteNonQuery();
            }
            // An empty list inserts nothing and leaves an empty table behind.
            InsertBunchOfItems(conn, itemsToWrite, tempTableName, "ID", commandsProvider);

            SQLiteCommand indexCmd = null;
            try
            {
                if (createIndex)
                {
                    // For table "T1" this creates "IX_T1_ID"; IF NOT EXISTS lets repeated writes
                    // to the same table skip re-creating the index.
                    string commandText = string.Format("CREATE INDEX IF NOT EXISTS IX_{0}_ID ON {0} (ID ASC);", tempTableName);
                    indexCmd = commandsProvider != null ? commandsProvider(commandText) : new SQLiteCommand(commandText, conn);
                    indexCmd.ExecuteNonQuery();
                }
            }
            finally
            {
                // A command obtained from commandsProvider belongs to the provider and is left
                // open; only one created here is disposed.
                if (commandsProvider == null)
                {
                    indexCmd?.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the name of a new temporary table holding ids, or string.Empty without touching
        /// the database when ids is empty, so callers must test for the empty name before using it.
        /// The "N" GUID format gives 32 hex digits with no hyphens, which keeps the name a plain
        /// identifier that differs per call. Any failure inside the try is rethrown as
        /// DataIsNotAvailableException with the original as inner exception.
        /// </summary>
        public static string CreateIDsTempTable(SQLiteConnection conn, IList<int> ids, bool createIndex = false, bool createPrimaryKey = false)
        {
            if (!ids.Any())
                return string.Empty;

            try
            {
                string tempTableName = string.Empty;
                tempTableName = "TempIDs_" + Guid.NewGuid().ToString("N");
                WriteListIntoTemporaryTable(conn, ids, tempTableName, null, createIndex, createPrimaryKey);

                return tempTableName;
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        /// <summary>
        /// Plain DROP TABLE without IF EXISTS: a missing table, or the empty name
        /// CreateIDsTempTable returns for an empty list, makes the statement fail, and the error
        /// surfaces as DataIsNotAvailableException wrapping the original exception.
        /// </summary>
        public static void DeleteIDsTempTable(SQLiteConnection conn, string tempTableName)
        {
            try
            {
                using (var cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = string.Format("DROP TABLE {0}", tempTableName);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                throw new DataIsNotAvailableException("", ex);
            }
        }

        internal static string[] GetColumnsTextDescription(SQLiteConnection conn, string tableName)
        {
            string createStatement = GetCreationStatement(conn, tableName);

            int firstDesrPos = createStatement.IndexOf('(');
            if (firstDesrPos != -1)
            {
                createStatement = createStatement.Remove(0, firstDesrPos + 1);
            }

            firstDesrPos = createStatement.LastIndexOf(')');
            if (firstDesrPos != -1)
            {
                createStatement = createStatement.Remove(firstDesrPos, createStatement.Length - firstDesrPos);
            }

            int commPos = -1;
            while ((commPos = createStatement.IndexOf("/*")) != -1)
            {
                int commEndPos = createStatement.IndexOf("*/", commPos);
                if (commEndPos == -1)
                    break;

                createStatement = createStatement.Remove(commPos, commEndPos - commPos + 2);
            }

            return createStatement.Split(',');
        }

        /// <summary>
        /// Takes the array produced by GetColumnsTextDescription and returns the word after COLLATE
        /// in the first entry containing columnToFind followed by a space, matched
        /// case-insensitively; for " Name TEXT COLLATE NOCASE" and "Name" it returns "NOCASE". Null
        /// input, no matching entry, or an entry without COLLATE all return null.
        /// </summary>
        internal static string GetCollateFunctionNameForColumn(string[] columnsTextDescription, string columnToFind)
        {
            if (columnsTextDescription == null)
                return null;
            string COLLATE = null;

            //role colums get first appearance as name is not copy/paste version of other colomn
            //i.e. FamilyName and MemberFamilyName
            var columnDef = columnsTextDescription.Where(colmnDescript =>
                                                         colmnDescript.IndexOf(columnToFind + " ", StringComparison.OrdinalIgnoreCase) !=
                                                         -1)
                                                  .Take(1);
            if (columnDef.Count() == 1)
            {
                // attention - naive implementation will work only with
                // <columnName> <type definition> <PRIMARY KEY if exists> COLLATE<function name>
                // order is important so it will wiil work only with DBs created using this logic

                string rightTypeDescrition = columnDef.First();
                // This check and the token search below are case-sensitive, so only an upper-case
                // COLLATE keyword is recognised.
                if (rightTypeDescrition.IndexOf("COLLATE") != -1)
                {
                    var columnDefParts = rightTypeDescrition.Split(' ');
                    // Splitting on single spaces leaves empty tokens wherever spaces repeat, so
                    // the loop skips blanks and takes the first real token after COLLATE; in "Name
                    // TEXT COLLATE  NOCASE" the empty token between the two spaces is passed over.
                    for (var i = Array.IndexOf(columnDefParts, "COLLATE") + 1; i < columnDefParts.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(columnDefParts[i]))
                            continue;
                        COLLATE = columnDefParts[i];
                        break;
                    }
                }
            }
            return COLLATE;
        }

        /// <summary>
        /// Reads the sql column (ordinal 4 after type, name, tbl_name, rootpage) from the main
        /// schema's sqlite_master row whose name and tbl_name both equal tableName; requiring both
        /// selects the table's own row rather than its indexes or triggers, which have names of
        /// their own. The '=' comparison is case-sensitive and temporary tables are not listed
        /// here. A missing row and blank SQL both raise DataIsNotAvailableException, which
        /// CreateTableCopy catches to switch to its other copy method.
        /// </summary>
        internal static string GetCreationStatement(SQLiteConnection conn, string tableName)
        {
            string createStatement = null;
            using (var cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = "SELECT * FROM sqlite_master WHERE name = @tableName AND tbl_name = @tableName";
                cmd.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        createStatement = reader.GetString(4);
                        if (string.IsNullOrWhiteSpace(createStatement))
                        {
                            throw new DataIsNotAvailableException("creation statement is empty");
                        }
                    }
                }

                // Null here means the query returned no row at all, as opposed to the blank-text
                // case handled inside the reader block.
                if (createStatement == null)
                {
                    throw new DataIsNotAvailableException("creation statement doesn't find");
                }
                return createStatement;
            }
        }

        /// <summary>
        /// Returns the table's CREATE text with each "CONSTRAINT name ..." clause cut out, together
        /// with one separating comma. For "CREATE TABLE T (A INT, CONSTRAINT pk PRIMARY KEY (A),
        /// CONSTRAINT u UNIQUE (B))" the comma before the first CONSTRAINT goes first, the first
        /// pass removes "CONSTRAINT pk PRIMARY KEY (A),", the second removes "CONSTRAINT u UNIQUE
        /// (B)", leaving "CREATE TABLE T (A INT  )". The keyword is found case-insensitively and
        /// must be followed by a space.
        /// </summary>
        internal static string GetCreationStatementWithoutConstraints(this SQLiteConnection conn, string tableName)
        {
            string creationStatement = GetCreationStatement(conn, tableName);

            var constraintPos = creationStatement.IndexOf("CONSTRAINT ", StringComparison.OrdinalIgnoreCase);
            int commaPos;
            // Only the comma before the first constraint is removed up front; the position moves
            // back one because that deletion shifted the rest of the text left by one character.
            // Later clauses need no such step, since each removal already includes its terminating
            // comma.
            if ((constraintPos > 0) && ((commaPos = creationStatement.LastIndexOf(',', constraintPos)) > 0))
            {
                creationStatement = creationStatement.Remove(commaPos, 1);
                constraintPos--;
            }

            // Each pass scans forward for the end of the clause: the first ',' or ')' met outside
            // a parenthesised group; the first '(' opens a group and the next ')' closes it, so
            // "(A)" in "PRIMARY KEY (A)" does not end the clause.
            while (constraintPos > 0)
            {
                // Search constraint end
                int constraintEnd = constraintPos;
                bool ignoreBrackets = false;
                for (;constraintEnd < creationStatement.Length; constraintEnd++)
                {
                    // Ignore exprassion into bracketts but check these brackets
                    if(!ignoreBrackets && creationStatement[constraintEnd] == '(')
                    {
                        ignoreBrackets = true;
                    }

                    if (!ignoreBrackets && (creationStatement[constraintEnd] == ',' || creationStatement[constraintEnd] == ')'))
                    {
                        // A top-level ')' is the table's closing parenthesis, so the end steps
                        // back one character to keep it out of the removed span; a ',' stays as
                        // the end and is removed with the clause.
                        if (creationStatement[constraintEnd] == ')')
                        {
                            constraintEnd--;
                        }
                        break;
                    }

                    // Allow to search the first as is  
                    if (ignoreBrackets && creationStatement[constraintEnd] == ')')
                    {
                        ignoreBrackets = false;
                    }
                }

                // When the scan runs off the end without a terminator, the end falls back to the
                // last ')' in the text, or to the text's length when that ')' lies before the
                // clause.
                if (constraintEnd == creationStatement.Length)
                {
                    constraintEnd = creationStatement.LastIndexOf(')');
                    if(constraintEnd < constraintPos)
                    {
                        constraintEnd = creationStatement.Length;
                    }
                }

                // The +1 makes the character at constraintEnd part of the removal; when
                // constraintEnd equals the length, the span simply runs to the end of the text.
                var constraintLen = (constraintEnd < creationStatement.Length)
                    ? (constraintEnd - constraintPos) + 1
                    : (constraintEnd - constraintPos);
                creationStatement = creationStatement.Remove(constraintPos, constraintLen);
                // The search restarts at the same position because the text after it has moved
                // left into the removed span.
                constraintPos = creationStatement.IndexOf("CONSTRAINT ", constraintPos, StringComparison.OrdinalIgnoreCase);
            }

            return creationStatement;
        }

        /// <summary>
        /// Same wrapping as WriteListIntoTemporaryTableCachedCommands: no provider means
        /// self-built, self-disposed commands; otherwise each slot used by the insert is released
        /// when the using block ends.
        /// </summary>
        internal static void InsertBunchOfItemsCachedCommands<T>(SQLiteConnection conn, IList<T> itemsToWrite, string tableName, string columnName,
            Func<string, ICacheSlot<SQLiteCommand>> commandsProvider = null)
        {
            if (commandsProvider == null)
            {
                InsertBunchOfItems(conn, itemsToWrite, tableName, columnName);
                return;
            }
            using (var cachedCommandsProvider = new CachedCommandsProvider(commandsProvider))
            {
                InsertBunchOfItems(conn, itemsToWrite, tableName, columnName, cachedCommandsProvider.GetCommand);
            }
        }

        /// <summary>
        /// Inserts each item as one row into columnName using three statements with 20, 10 and 1
        /// value groups, picking the largest one the remaining count fills. Items are consumed from
        /// the end of the list, so rows go in reverse order: for 37 items one 20-row insert takes
        /// items 36..17, one 10-row insert takes 16..7, and seven single inserts take 6..0, nine
        /// executions in all. An empty list executes nothing, though the three commands are still
        /// created or fetched.
        /// </summary>
        internal static void InsertBunchOfItems<T>(SQLiteConnection conn, IList<T> itemsToWrite, string tableName, string columnName, 
            Func<string, SQLiteCommand> commandsProvider = null)
        {
            var qstr20 = "INSERT INTO " + tableName + " (" + columnName + ") VALUES(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?),(?)";
            var qstr10 = "INSERT INTO " + tableName + " (" + columnName + ") VALUES(?),(?),(?),(?),(?),(?),(?),(?),(?),(?)";
            var qstr1 = "INSERT INTO " + tableName + " (" + columnName + ") VALUES(?)";

            SQLiteCommand cmd20 = null;
            if (commandsProvider != null)
            {
                cmd20 = commandsProvider(qstr20);
            }
            else
            {
                cmd20 = new SQLiteCommand(qstr20, conn);
            }

            SQLiteCommand cmd10 = null;
            if (commandsProvider != null)
            {
                cmd10 = commandsProvider(qstr10);
            }
            else
            {
                cmd10 = new SQLiteCommand(qstr10, conn);
            }

            SQLiteCommand cmd1 = null;
            if (commandsProvider != null)
            {
                cmd1 = commandsProvider(qstr1);
            }
            else
            {
                cmd1 = new SQLiteCommand(qstr1, conn);
            }
            // One pool of 20 parameter objects serves all three statements; before each execution
            // the chosen command's collection is cleared and refilled from the start of the pool
            // with new values, so a command never holds more parameters than its '?' count.
            var parameters = new SQLiteParameter[20];
            for (int i = 0; i < 20; i++)
            {
                parameters[i] = new SQLiteParameter();
            }

            try
            {
                // i is both the number of items left and, after each decrement, the index of the
                // next item to bind.
                int i = itemsToWrite.Count;

                while (i > 0)
                {
                    SQLiteCommand cmd = null;
                    if (i >= 20)
                    {
                        cmd20.Parameters.Clear();
                        for (var j = 0; j < 20; j++)
                        {
                            i--;
                            var param = parameters[j];
                            param.Value = itemsToWrite[i];
                            cmd20.Parameters.Add(param);
                        }
                        cmd = cmd20;
                    }
                    else if (i >= 10)
                    {
                        cmd10.Parameters.Clear();
                        for (int j = 0; j < 10; j++)
                        {
                            i--;
                            var param = parameters[j];
                            param.Value = itemsToWrite[i];
                            cmd10.Parameters.Add(param);
                        }
                        cmd = cmd10;
                    }
                    else
                    {
                        cmd1.Parameters.Clear();
                        i--;
                        var param = parameters[0];
                        param.Value = itemsToWrite[i];
                        cmd1.Parameters.Add(param);
                        cmd = cmd1;
                    }

                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (commandsProvider == null)
                {
                    cmd1?.Dispose();
                    cmd10?.Dispose();
                    cmd20?.Dispose();
                }
            }
        }

        /// <summary>
        /// usePreparedCommand false skips the command cache; useTriggers replaces through an upsert,
        /// so update triggers fire where a REPLACE would delete silently.
        /// </summary>
        internal static void InsertBunchOfItemsCachedCommands(this SQLiteConnection conn, string tableName, string[] columnsName, 
            Func<SQLiteParameter[], bool> fillRowValuesFunction, Func<string, ICacheSlot<SQLiteCommand>> commandsProvider = null, bool orReplace = false,
            bool usePreparedCommand = true, bool useTriggers = false)
        {
            // Disabling usePreparedCommand or passing no provider both route to the path that
            // builds and disposes its own commands; otherwise the wrapper keeps each cache slot
            // taken during the insert and releases them all when the using block ends.
            if (commandsProvider == null || !usePreparedCommand)
            {
                InsertBunchOfItems(conn, tableName, columnsName, fillRowValuesFunction, null, orReplace, useTriggers);
                return;
            }
            using (var cachedCommandsProvider = new CachedCommandsProvider(commandsProvider))
            {
                InsertBunchOfItems(conn, tableName, columnsName, fillRowValuesFunction, cachedCommandsProvider.GetCommand, orReplace, useTriggers);
            }
        }

        /// <summary>
        /// Streams rows from fillRowValuesFunction: each call gets one parameter per column to set
        /// and returns false when rows run out, and whatever that last call set is ignored. Rows
        /// are gathered up to 20 at a time and flushed through 20-, 10- and 1-row statements; for
        /// 35 rows the first round runs one 20-row insert, the second gathers 15 and runs one
        /// 10-row and five single inserts. orReplace gives INSERT OR REPLACE only while useTriggers
        /// is false, and useTriggers adds the upsert clause regardless of orReplace.
        /// </summary>
        internal static void InsertBunchOfItems(SQLiteConnection conn, string tableName, string[] columnsName, 
            Func<SQLiteParameter[], bool> fillRowValuesFunction, Func<string, SQLiteCommand> commandsProvider = null, bool orReplace = false, bool useTriggers = false)
        {
            string columnsString = string.Join(",", columnsName);
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < columnsName.Length; i++)
            {
                stringBuilder.Append("?,");
            }

            // subParameq is one '?' per column joined by commas, e.g. "?,?,?" for three columns;
            // columnsName must not be empty, since ToString with a length of -1 throws.
            string subParameq = stringBuilder.ToString(0, stringBuilder.Length - 1);

            var insertPrefix = "INSERT " + (orReplace && !useTriggers ? "OR REPLACE" : "") + " INTO " + tableName + " (" + columnsString + ")";
            // For columns A and B this is " ON CONFLICT DO UPDATE SET A=excluded.A,B=excluded.B",
            // appended after the VALUES list of all three statements, so a conflicting row is
            // updated column by column instead of being replaced.
            var upsert = useTriggers ? " ON CONFLICT DO UPDATE SET " + string.Join(",", columnsName.Select(c => c + "=excluded." + c)) : "";
            var query1row = insertPrefix + " VALUES(" + subParameq + ")" + upsert;

            stringBuilder = new StringBuilder();
            for (int i = 0; i < 10; i++)
            {
                stringBuilder.Append("(" + subParameq + "),");
            }
            // query20rows below reuses the same builder, joining its full text, trailing comma
            // included, to the trimmed text, which yields twenty groups.
            string query10rows = insertPrefix + " VALUES " + stringBuilder.ToString(0, stringBuilder.Length - 1) + upsert;

            string query20rows = insertPrefix + " VALUES " + stringBuilder.ToString() + stringBuilder.ToString(0, stringBuilder.Length - 1) + upsert;

            SQLiteCommand cmd20 = null;
            SQLiteCommand cmd10 = null;
            SQLiteCommand cmd1 = null;

            // Only the single-row command is set up front; the 10- and 20-row commands are
            // obtained the first time a batch of that size occurs, so small inserts never build
            // them.
            if (commandsProvider != null)
            {
                cmd1 = commandsProvider(query1row);
            }
            else
            {
                cmd1 = new SQLiteCommand(query1row, conn);
            }

            // One parameter object per cell of up to 20 rows, the cell of row r and column c
            // sitting at index r * columnCount + c.
            var parameters = new SQLiteParameter[20 * columnsName.Length];
            for (int i = 0; i < 20 * columnsName.Length; i++)
            {
                parameters[i] = new SQLiteParameter();
            }

            try
            {
                var rowValues = new SQLiteParameter[columnsName.Length];
                bool hasData = true;
                while (hasData)
                {
                    int count = 0;

                    do
                    {
                        for (int j = 0; j < columnsName.Length; j++)
                        {
                            // rowValues is re-pointed at the slice for row count, so the callback
                            // writes values straight into the pooled objects the commands are
                            // bound to.
                            rowValues[j] = parameters[count * columnsName.Length + j];
                        }
                        hasData = fillRowValuesFunction(rowValues);
                        if (hasData)
                        {
                            count++;
                        }
                    }
                    while (hasData && count < 20);

                    int parsedCount = 0;
                    while (count > 0)
                    {
                        SQLiteCommand cmd = null;
                        // A 20-row batch happens only when a round gathered exactly 20 rows and
                        // none of them has been flushed yet, so parsedCount is 0 and the whole
                        // pool lines up with the placeholders; that is why cmd20 is bound once and
                        // never cleared.
                        if (count >= 20)
                        {
                            count -= 20;
                            parsedCount += 20;

                            if (cmd20 == null)
                            {
                                if (commandsProvider != null)
                                {
                                    cmd20 = commandsProvider(query20rows);
                                }
                                else
                                {
                                    cmd20 = new SQLiteCommand(query20rows, conn);
                                }

                                for (int i = 0; i < 20 * columnsName.Length; i++)
                                {
                                    cmd20.Parameters.Add(parameters[i]);
                                }
                            }

                            cmd = cmd20;
                        }
                        else if (count >= 10)
                        {
                            if (cmd10 == null)
                            {
                                if (commandsProvider != null)
                                {
                                    cmd10 = commandsProvider(query10rows);
                                }
                                else
                                {
                                    cmd10 = new SQLiteCommand(query10rows, conn);
                                }
                            }
                            // The 10-row and single-row commands are rebound before each use
                            // because they take the slice of the pool starting at parsedCount, and
                            // their collections would otherwise still hold the previous batch's
                            // objects.
                            cmd10.Parameters.Clear();

                            for (int i = 0; i < 10; i++)
                            {
                                for (int j = 0; j < columnsName.Length; j++)
                                {
                                    cmd10.Parameters.Add(parameters[parsedCount * columnsName.Length + i * columnsName.Length + j]);
                                }
                            }

                            count -= 10;
                            parsedCount += 10;
                            cmd = cmd10;
                        }
                        else
                        {
                            cmd1.Parameters.Clear();

                            for (int i = 0; i < columnsName.Length; i++)
                            {
                                cmd1.Parameters.Add(parameters[parsedCount * columnsName.Length + i]);
                            }

                            count--;
                            parsedCount++;
                            cmd = cmd1;
                        }

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                // Commands from commandsProvider are owned by it and stay undisposed; only
                // commands created in this method are disposed.
                if (commandsProvider == null)
                {
                    cmd1?.Dispose();
                    cmd10?.Dispose();
                    cmd20?.Dispose();
                }
            }
        }

        /// <summary>
        /// Adapts a cache-slot provider to the plain Func&lt;string, SQLiteCommand&gt; the insert
        /// methods accept, recording each slot it hands out so Dispose can release them together.
        /// Each GetCommand call asks the provider again and records another slot, even for a key
        /// already seen, so all of them are released, not just the last.
        /// </summary>
        private sealed class CachedCommandsProvider : IDisposable
        {
            private readonly Func<string, ICacheSlot<SQLiteCommand>> _commandsProvider;
            private readonly List<ICacheSlot<SQLiteCommand>> _cacheSlots = new List<ICacheSlot<SQLiteCommand>>();

            public CachedCommandsProvider(Func<string, ICacheSlot<SQLiteCommand>> commandsProvider)
            {
                _commandsProvider = commandsProvider;
            }

            public SQLiteCommand GetCommand(string key)
            {
                var cacheSlot = _commandsProvider(key);
                _cacheSlots.Add(cacheSlot);
                return cacheSlot.Object;
            }

            public void Dispose()
            {
                foreach (var cacheSlot in _cacheSlots)
                {
                    cacheSlot.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens Sqlite database and if rekeyWith parameter is not null, Allows to rekey encrypted database
        /// </summary>
        /// <param name="filename">path to the database</param>
        /// <param name="passes">passwords, which will be tried to open Sqlite database</param>
        /// <param name="rekeyWith">new password, which will used to database encryption</param>
        public static void TryOpenSqlConnectionAndRekey(string filename, string[] passes, string rekeyWith = null)
        {
            // Tries the passwords from the last to the first and keeps the first connection that
            // opens; a SQLiteException moves on to the next password, while a failure with
            // passes[0] is rethrown. With passes {"p1", "p2", "p3"} the order is p3, p2, p1. An
            // empty array opens nothing, so no rekey happens and the method returns without error.
            SQLiteConnection mainDBConnection = null;

            for (int i = passes.Length - 1; i >= 0; i--)
            {
                try
                {
                    mainDBConnection = CreateConnection(filename, passes[i]);
                    mainDBConnection.Open();
                }
                catch (SQLiteException)
                {
                    if (i != 0)
                    {
                        continue;
                    }
                    throw;
                }
                break;
            }


            try
            {
                // Doubling single quotes keeps rekeyWith one SQL string literal, so it's is sent
                // as 'it''s'; the ":S" format item has no effect on a string argument. The finally
                // block closes and disposes the opened connection whether or not the rekey
                // succeeds.
                if (rekeyWith != null && mainDBConnection != null)
                {
                    using (var cmd = mainDBConnection.CreateCommand())
                    {
                        cmd.CommandText = string.Format("PRAGMA rekey = '{0:S}'", rekeyWith.Replace("'", "''"));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                mainDBConnection?.Close();
                mainDBConnection?.Dispose();
            }
        }

        /// <summary>
        /// Reports whether filename opens with pass: only a SQLiteException turns into false, any
        /// other exception propagates, and the finally block closes and disposes the connection
        /// before either result is returned.
        /// </summary>
        public static bool TryCreateAndOpenConnection(string filename, string pass)
        {
            SQLiteConnection conn = null;
            try
            {
                conn = CreateConnection(filename, pass);
                conn.Open();
            }
            catch (SQLiteException)
            {
                return false;
            }
            finally
            {
                conn?.Close();
                conn?.Dispose();
            }

            return true;
        }

        /// <summary>
        /// With pooling off, Close really closes the connection rather than returning it to a pool;
        /// synchronous writes are off and the journal is kept in memory.
        /// </summary>
        private static SQLiteConnection CreateConnection(string filename, string password)
        {
            return new SQLiteConnection(new SQLiteConnectionStringBuilder()
            {
                DataSource = FileUtils.PrepareDataSourceFilePath(filename),
                SyncMode = SynchronizationModes.Off,
                Pooling = false,
                JournalMode = SQLiteJournalModeEnum.Memory,
                Password = password
            }.ConnectionString);
        }


        /// <summary>
        /// Looks the name up in main.sqlite_master, or temp.sqlite_master when checkingTempTable is
        /// set, lower-casing both sides so the match ignores case; only rows of type 'table' count,
        /// so a view or index with that name gives false. With throwExceptionIfNotExist set, a
        /// missing table raises DataIsNotAvailableException instead of returning false.
        /// </summary>
        public static bool IsTableExist(SQLiteConnection conn, string tableName, bool checkingTempTable = false, bool throwExceptionIfNotExist = false)
        {
            string fromMainDBText = "main";
            string fromTempDBText = "temp";

            string from = !checkingTempTable ? fromMainDBText : fromTempDBText;

            using (var cmd = new SQLiteCommand("SELECT name FROM " + from + ".sqlite_master WHERE type='table' AND lower(name)=@tableName", conn))
            {
                cmd.Parameters.AddWithValue("@tableName", tableName.ToLowerInvariant());
                object obj = cmd.ExecuteScalar();
                if (obj == null && throwExceptionIfNotExist)
                    throw new DataIsNotAvailableException("table " + tableName + " doesn't exist");

                return obj != null;
            }
        }

        /// <summary>
        /// Returns the names of the main schema's tables sorted with the default string comparer,
        /// or an empty list when there are none; internal tables such as sqlite_sequence appear too
        /// when the database has them.
        /// </summary>
        public static List<string> GetListOfTables(SQLiteConnection conn)
        {
            List<string> tables = null;
            using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", conn))
            using (var reader = command.ExecuteReader())
            {
                if (reader.HasRows)
                    tables = new List<string>();

                while (reader.Read())
                {
                    tables.Add(reader.GetString(0));
                }

                if (reader.HasRows)
                    tables.Sort();
            }

            return tables ?? new List<string>();
        }

        internal static Dictionary<string, string> GetColumnNamesAndTypesOfTable(this SQLiteConnection conn, string tableName)
        {
            var cn = new Dictionary<string, string>();
            using (var command = new SQLiteCommand($"pragma table_info({tableName})", conn))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    cn[reader.GetString(1)] = reader.GetString(2);
                }
            }
            return cn;
        }

        /// <summary>
        /// Builds, without executing, three CREATE TEMP TRIGGER statements and returns them with
        /// the insert, delete and update trigger names. Each trigger selects customFunctionName
        /// with the table name, an operation code (1 insert, 2 delete, 3 update) and the row's ID;
        /// insert and update also pass a name/value pair per column. For table P with columns ID
        /// and Name, Changes_P_INSERT runs "SELECT f('P', 1, new.ID, 'ID', new.ID, 'Name',
        /// new.Name)". A table with no columns, such as a missing one, makes the aggregation throw
        /// on a negative length.
        /// </summary>
        public static (string, string, string, string) CreateTrackingTempTriggersForTable(SQLiteConnection conn, string tableName, string customFunctionName,
            string triggerNamePrefix = "Changes", bool ifNotExists = true)
        {
            var columnNames = GetColumnNamesAndTypesOfTable(conn, tableName);
            string columnNamesForCustomFunc = columnNames.Aggregate(new StringBuilder(), (sb, columnDescript) =>
            {
                sb.Append(" '" + columnDescript.Key + "', new." + columnDescript.Key + ",");
                return sb;
            },
            (sb) => sb.ToString(0, sb.Length - 1));

            string triggerInsertName = triggerNamePrefix + "_" + tableName + "_INSERT";
            string triggerDeleteName = triggerNamePrefix + "_" + tableName + "_DELETE";
            string triggerUpdateName = triggerNamePrefix + "_" + tableName + "_UPDATE";

            return (string.Format(@"CREATE TEMP TRIGGER {0} {1} AFTER INSERT ON main.{2} BEGIN SELECT {3}('{2}', {4}, new.ID, {5}); END;" +
                @"CREATE TEMP TRIGGER {0} {6} BEFORE DELETE ON main.{2} BEGIN SELECT {3}('{2}', {7}, old.ID); END;" +
                @"CREATE TEMP TRIGGER {0} {8} AFTER UPDATE ON main.{2} BEGIN SELECT {3}('{2}', {9}, new.ID, {5}); END;"
                , ifNotExists ? "IF NOT EXISTS" : "", triggerInsertName, tableName, customFunctionName, 1, columnNamesForCustomFunc,
                triggerDeleteName, 2, triggerUpdateName, 3), triggerInsertName, triggerDeleteName, triggerUpdateName);
        }

        /// <summary>
        /// Uses the table-valued form of table_info so the table name can be bound as a parameter;
        /// ordering by cid returns columns in declaration order, and an unknown table yields an
        /// empty list.
        /// </summary>
        public static List<string> GetListOfColumns(this SQLiteConnection conn, string tableName)
        {
            List<string> columns = new List<string>();
            using (var command = new SQLiteCommand("SELECT * FROM pragma_table_info(@tableName) ORDER BY cid ASC", conn))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(reader.GetString(1));
                    }
                }
            }

            return columns;
        }

        /// <summary>
        /// Returns each column's name, declared type, NOT NULL flag, default expression text (null
        /// when there is none) and a rebuilt definition. For "Age INTEGER NOT NULL DEFAULT 0" the
        /// definition is "Age INTEGER NOT NULL DEFAULT (0)"; absent parts leave their spaces, so a
        /// plain "Age INTEGER" gives "Age INTEGER  " with two trailing spaces.
        /// </summary>
        internal static List<(string name, string type, bool notNull, string dficltValue, string definition)> GetColumnsInfo(SQLiteConnection conn, string tableName)
        {
            var columns = new List<(string name, string type, bool notNull, string dficltValue, string definition)>();
            using (var command = new SQLiteCommand("SELECT * FROM pragma_table_info(@tableName) ORDER BY cid ASC", conn))
            {
                command.Parameters.AddWithValue("@tableName", tableName);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var name = reader.GetString(1);
                        var type = reader.GetString(2);
                        var notnull = reader.GetBoolean(3);
                        var dfltValue = reader.GetValue(4);
                        var defaultValue = dfltValue == null || DBNull.Value.Equals(dfltValue) ? null : dfltValue.ToString();
                        // The parenthesised DEFAULT form accepts any expression, so the stored
                        // text fits whether it is a literal or an expression.
                        var definition = $"{name} {type} {(notnull ? "NOT NULL" : "")} {(defaultValue != null ? string.Format("DEFAULT ({0})", dfltValue) : "")}";

                        columns.Add((name, type, notnull, defaultValue, definition));
                    }
                }
            }
            return columns;
        }

        /// <summary>
        /// Prints rows to the console, tab-separated, with a header of column names only when the
        /// result has rows; a null limit prints the whole table, otherwise " LIMIT n" is appended.
        /// </summary>
        public static void WriteTableContentIntoDebug(SQLiteConnection conn, string tableName, int? limit)
        {
            string query = "SELECT * FROM " + tableName;

            if (limit != null)
            {
                query += string.Format(" LIMIT {0}", limit.Value);
            }

            using (var command = new SQLiteCommand(query, conn))
            {
                var reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Console.Write("\t" + reader.GetName(i) + "\t|\t");
                    }
                    Console.WriteLine();
                }

                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Console.Write(string.Format("{0}\t", reader.GetValue(i)));
                    }
                    Console.WriteLine();
                }
            }
        }

        /// <summary>
        /// Selecting the constant 1 with LIMIT 1 stops at the first row; ExecuteScalar gives null
        /// for an empty result, so the method returns true exactly when at least one row exists.
        /// </summary>
        public static bool DoesTableContainRecords(SQLiteConnection mainConnection, string tableName)
        {
            bool isContainRecords = false;
            using (SQLiteCommand checkCommand = new SQLiteCommand("select 1 from " + tableName + " limit 1;", mainConnection))
            {
                var res = checkCommand.ExecuteScalar();
                isContainRecords = res != null && !DBNull.Value.Equals(res);
            }

            return isContainRecords;
        }

        /// <summary>
        /// Copies schema and rows of srcTableName into destTableName, temporary by default. The
        /// first path reuses the source's CREATE text with its CONSTRAINT clauses removed, so
        /// column types, defaults and collations carry over. If that text cannot be read, for
        /// instance for a table found only in the temp schema, the error is swallowed and the copy
        /// uses CREATE TABLE ... AS SELECT, which takes columns and data but none of the declared
        /// constraints or defaults.
        /// </summary>
        public static void CreateTableCopy(SQLiteConnection conn, string srcTableName, string destTableName, bool isTemporary = true)
        {
            string createStatement = null;
            try
            {
                //if creation statement is incorrect, for example tables in  temp database 
                createStatement = GetCreationStatementWithoutConstraints(conn, srcTableName);
            }
            catch (Exception)
            {
            }

            if (createStatement != null)
            {
                var createLexemPos = createStatement.IndexOf("create", StringComparison.OrdinalIgnoreCase);
                if (createLexemPos == -1)
                {
                    throw new DataIsNotAvailableException("create statement is incorrect at 'create'");
                }

                if (isTemporary)
                {
                    // "create" is six characters long, so " TEMPORARY " lands right after it:
                    // "CREATE TABLE Person (...)" becomes "CREATE TEMPORARY  TABLE Person (...)".
                    createStatement = createStatement.Insert(createLexemPos + 6, " TEMPORARY ");  
                }

                // The first case-insensitive occurrence of the source name is swapped for the
                // destination name, giving e.g. "CREATE TEMPORARY  TABLE PersonCopy (...)"; the
                // copy has the same columns in the same order, which the INSERT ... SELECT * below
                // relies on.
                var tableNamePos = createStatement.IndexOf(srcTableName, StringComparison.OrdinalIgnoreCase);
                if (tableNamePos == -1)
                {
                    throw new DataIsNotAvailableException("create statement is incorrect at " + srcTableName);
                }

                createStatement = createStatement.Remove(tableNamePos, srcTableName.Length);
                createStatement = createStatement.Insert(tableNamePos, destTableName);
                using (var command = new SQLiteCommand(conn))
                {
                    command.CommandText = createStatement;
                    command.ExecuteNonQuery();
                    command.CommandText = "INSERT INTO " + destTableName + " SELECT * FROM " + srcTableName;
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                using (var command = new SQLiteCommand(conn))
                {
                    // isTemporary maps to the TEMPORARY keyword, otherwise to nothing, which
                    // creates a main-schema table.
                    string dbName = isTemporary ? "TEMPORARY" : "";
                    command.CommandText = "CREATE " + dbName + " TABLE " + destTableName + "  AS SELECT * FROM " + srcTableName;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies the current row of sqlReader into a dictionary keyed by columnNames at the same
        /// ordinal, turning DBNull into null; columnNames needs at least FieldCount entries, and
        /// the reader must already be positioned on a row.
        /// </summary>
        internal static DictionaryDataObject ReadObject(SQLiteDataReader sqlReader, IList<string> columnNames, Dictionary<string, string> description)
        {
            var props = new Dictionary<string, object>(columnNames.Count);

            for (int i = 0; i < sqlReader.FieldCount; i++)
            {
                var columnName = columnNames[i];
                object valueObj = null;
                if (!sqlReader.IsDBNull(i))
                {
                    valueObj = sqlReader.GetValue(i);
                }
                props[columnName] = valueObj;
            }
            return new DictionaryDataObject(description, props, true);
        }
    }
}
