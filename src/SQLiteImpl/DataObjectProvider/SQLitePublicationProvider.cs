/*
 * Looks up bibliographic records in the Publication table on top of the shared SQLite provider
 * base. It defines default column values for new records and queries that return record IDs.
 * Lookups run inside ExecuteCommandSync and yield null or an empty list when there is no
 * connection or no match.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    ///     Представляет поставщик бибиолографическкой записи, работающий на основе SQLite
    /// </summary>
    internal class SQLitePublicationProvider : SQLiteDataObjectProvider, IPublicationProvider
    {
        public SQLitePublicationProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
        }

        public override string TableName => "Publication";

        protected override IDictionary<string, object> DefaultValues()
        {
            // A new record starts with zero numeric fields and empty Type, Name and Xml.
            return new Dictionary<string, object>
                   {{"Category", 0}, {"Type", ""}, {"Name", ""}, {"Attributes", 0}, {"Context", 0}, {"Size", 0}, {"Xml", ""}};
        }

        /// <summary>
        ///     Возвращает идентификатор библиографической записи по указанному имени
        /// </summary>
        public long? FindByName(string name)
        {
            // The stored name goes through TRIM and TO_LOWER, while the argument is trimmed and
            // lower-cased in C#. Both sides are therefore compared in normalized form: the
            // argument "  Parish Register " is sent as "parish register". name must not be null,
            // since Trim is called on it. ExecuteScalar yields the first matching ID, and null
            // remains when none match.
            long? res = null;

            ExecuteCommandSync(connection =>
                               {
                                   if (connection == null)
                                       return;

                                   DoCommitIfRequired(connection);
                                   string commandString = string.Format("SELECT ID FROM {0} WHERE TO_LOWER(TRIM(NAME)) = ?",
                                                                        TableName);
                                   using (ICacheSlot<SQLiteCommand> cmd = GetSQLiteCommand(commandString))
                                   {
                                       var param = new SQLiteParameter();
                                       param.Value = (name.Trim().ToLower());
                                       cmd.Object.Parameters.Add(param);
                                       object scalar = cmd.Object.ExecuteScalar();
                                       if ((scalar != null) && !Convert.IsDBNull(scalar))
                                           res = IntegralUnboxing.ToInt64(scalar);
                                   }
                               });
            return res;
        }

        public IList<long> GetPublicationsIds()
        {
            // Keeps only records with a non-empty Xml value; a NULL Xml gives a NULL length and is
            // skipped too.
            return GetObjectIDsByQuery($"Select Id from {TableName} WHERE Length(XML) > 0") ?? new List<long>();
        }

        /// <summary>
        ///     Возвращает список ID библиографических записей, сохраненных в БД.
        /// </summary>
        public IList<long> GetAllIDs()
        {
            // Unlike GetPublicationsIds, this includes every record; a null from
            // GetObjectIDsByQuery becomes an empty list.
            return GetObjectIDsByQuery("SELECT ID FROM " + TableName) ?? new List<long>();
        }
    }
}
