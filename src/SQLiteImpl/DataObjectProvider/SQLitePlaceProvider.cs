/*
 * Answers queries about places in the Place table and about the facts that refer to them, on top
 * of the shared SQLite provider base. Several queries join Fact to Person and Relationship. They
 * treat facts with LinkTableID 5 as attached to a person, and facts with LinkTableID 7 as attached
 * to a relationship between Person1ID and Person2ID. Before reading, methods either call
 * DoCommitIfRequired or commit the Fact provider, plus the Relationship provider wherever
 * relationships are joined. All SQL runs inside ExecuteCommandSync callbacks that do nothing when
 * given no connection. The usage report stages its person IDs in a temporary table that exists
 * only for the using block around its query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    ///     Представляет поставщик географических названий, работающий на основе SQLite
    /// </summary>
    internal class SQLitePlaceProvider : SQLiteDataObjectProvider, IPlaceProvider, IPlaceProviderForReports
    {
        private readonly string PlacesAssociatedWithPersonParameterizedRequest =
            "SELECT DISTINCT Fact.PlaceID FROM Fact WHERE PlaceID IS NOT NULL " +
            "AND((LinkID = @personid AND LinkTableID = 5) " +
            "OR(LinkTableID = 7 AND LinkID in (SELECT ID FROM Relationship WHERE Person1ID = @personid OR Person2ID = @personid)))";

        public SQLitePlaceProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
        {
        }

        public override string TableName => "Place";

        protected override IDictionary<string, object> DefaultValues()
        {
            // A new place starts with an empty name.
            return new Dictionary<string, object> {{"Name", ""}};
        }

        /// <summary>
        ///     Возвращает количество ссылок на объект "Географическое название"
        /// </summary>
        public long GetCountOfReferencesToPlace(long placeID)
        {
            // Counts only Fact rows whose PlaceID equals placeID, after committing the Fact
            // provider; references from other tables are not counted. The result stays 0 when
            // there is no connection or the scalar is NULL.
            long res = 0;
            ExecuteCommandSync(
                connection =>
                {
                    if (connection == null)
                        return;

                    DatabaseManager.FactProvider.Commit();

                    const string command = "SELECT Count(*) FROM Fact WHERE PlaceID = @placeid";

                    using (ICacheSlot<SQLiteCommand> cmd = GetSQLiteCommand(command))
                    {
                        cmd.Object.Parameters.Add("@placeid", DbType.Int64).Value = placeID;

                        object scalar = cmd.Object.ExecuteScalar();
                        if ((scalar != null) && !Convert.IsDBNull(scalar))
                            res = IntegralUnboxing.ToInt64(scalar);
                    }
                });
            return res;
        }

        /// <summary>
        ///     Проверяет наличие у персоны связанных населенных пунктов (родственники тоже учитываются)
        /// </summary>
        public bool PersonHasAssociatedPlaces(long personId)
        {
            bool result = false;

            ExecuteCommandSync(connection =>
                               {
                                   if (connection == null)
                                       return;

                                   DatabaseManager.FactProvider.Commit();
                                   DatabaseManager.RelationshipProvider.Commit();

                                   // LIMIT 1 stops at the first matching place, so Read returning
                                   // true means at least one associated place exists.
                                   string commandText = PlacesAssociatedWithPersonParameterizedRequest + " LIMIT 1";
                                   using (ICacheSlot<SQLiteCommand> cmd = GetSQLiteCommand(commandText))
                                   {
                                       cmd.Object.Parameters.Add("@personid", DbType.Int64).Value = personId;
                                       using (SQLiteDataReader dataReader = cmd.Object.ExecuteReader())
                                           result = dataReader.Read();
                                   }
                               });

            return result;
        }

        /// <summary>
        ///     Возвращает идентификаторы населенных пунктов, связанных с данной персоной (с учетом родственников персоны)
        /// </summary>
        public IEnumerable<long> GetPlacesAssociatedWithPerson(long personId)
        {
            // Returns the place IDs from the shared query above, each once. The list is empty when
            // no fact qualifies or there is no connection.
            List<long> result = new List<long>();

            ExecuteCommandSync(connection =>
                               {
                                   if (connection == null)
                                       return;

                                   DatabaseManager.FactProvider.Commit();
                                   DatabaseManager.RelationshipProvider.Commit();

                                   using (ICacheSlot<SQLiteCommand> cmd = GetSQLiteCommand(PlacesAssociatedWithPersonParameterizedRequest))
                                   {
                                       cmd.Object.Parameters.Add("@personid", DbType.Int64).Value = personId;

                                       using (SQLiteDataReader dataReader = cmd.Object.ExecuteReader())
                                           while (dataReader.Read())
                                               result.Add(dataReader.GetInt64(0));
                                   }
                               });

            return result;
        }

        /// <summary>
        ///     Ищет географическое название по имени. Имя не учитывает опцию NotUseForIndex!
        /// </summary>
        /// <param name="placeName">(Строка) Имя геогр. названия</param>
        /// <returns>(long) Идентификатор объекта, имя которого задано параметром placeName. Если в БД нет такого геогр. названия, выбрасывается ObjectNotFoundException.</returns>
        public long GetIdByPlaceName(string placeName)
        {
            // res stays null, so ObjectNotFoundException is thrown, both when no row matches and
            // when the callback gets no connection. The name is compared with = exactly as given;
            // if several places share it, the ID of the first row read is returned.
            long? res = null;

            ExecuteCommandSync(
                connection =>
                {
                    if (connection == null)
                        return;

                    DoCommitIfRequired(connection);

                    string queryText = @"SELECT ID FROM " + TableName + " WHERE Name = @name";

                    using (ICacheSlot<SQLiteCommand> getPlaceByNameCmd = GetSQLiteCommand(queryText))
                    {
                        SQLiteParameter nameColumnParam = getPlaceByNameCmd.Object.Parameters.Add("@name", DbType.String);
                        nameColumnParam.Value = placeName;

                        using (SQLiteDataReader placeReader = getPlaceByNameCmd.Object.ExecuteReader())
                        {
                            if (placeReader.HasRows && placeReader.Read())
                                res = placeReader.GetInt64(0);
                        }
                    }
                });

            if (!res.HasValue)
                throw new ObjectNotFoundException(placeName);

            return res.Value;
        }

        /// <summary>
        ///     Возвращает список ID географических названий, сохраненных в БД.
        /// </summary>
        public IList<long> GetAllIDs()
        {
            // GetObjectIDsByQuery may return null; the caller then receives an empty list instead.
            return GetObjectIDsByQuery(string.Format("SELECT ID FROM {0}", TableName)) ?? new List<long>();
        }

        #region IPlaceProviderForReports

        /// <summary>
        /// For the given persons, returns one tuple per fact that has a place and is linked to one
        /// of them, directly or through a relationship. A place therefore appears once for each
        /// such fact. The personIds element lists every person on the fact, not only those
        /// requested. Example: for a relationship fact between persons 4 and 9 with only 4
        /// requested, the tuple carries both 4 and 9.
        /// </summary>
        IEnumerable<(long id,
                     string placeName,
                     IEnumerable<long> personIds,
                     long factTypeId,
                     string factDateSimple,
                     string factText,
                     bool factIsPrivate)> IPlaceProviderForReports.GetPlaceDataForPlaceUsageReport(IEnumerable<long> personIds)
        {
            List<(long id,
                   string placeName,
                   IEnumerable<long> personIds,
                   long factTypeId,
                   string factDateSimple,
                   string factText,
                   bool factIsPrivate)> res = new List<(long id,
                                                        string placeName,
                                                        IEnumerable<long> personIds,
                                                        long factTypeId,
                                                        string factDateSimple,
                                                        string factText,
                                                        bool factIsPrivate)>();
            string tableName;
            // The temporary table holds the requested person IDs for the query below and is tied
            // to this using block, so the query must run inside it while the table still exists.
            using (TempIdTableContext tmpIdTable = new TempIdTableContext(ExecuteCommandSync, "PlaceUsageReportTemp_", personIds))
            {
                tableName = tmpIdTable.TableName;
                ExecuteCommandSync(
                    connection =>
                    {
                        if (connection == null)
                            return;

                        // Facts and relationships are committed before the join reads those
                        // tables.
                        DatabaseManager.FactProvider.Commit();
                        DatabaseManager.RelationshipProvider.Commit();

                        using (SQLiteCommand cmd = connection.CreateCommand())
                        {
                            // The temporary table name is spliced into the text because SQL
                            // parameters cannot name tables. FORMAT_PLACE_NAME_SIMPLE and
                            // FORMAT_FACT_DATE_SIMPLE are not SQLite built-ins and must be
                            // available on this connection. A fact linked to a person fills p1,
                            // and a fact linked to a relationship fills p2 and p3 with its two
                            // partners. Facts linked to anything else leave all three NULL and
                            // fail the WHERE.
                            cmd.CommandText = $"select p.Id, FORMAT_PLACE_NAME_SIMPLE(p.Name) as PlaceName, p1.ID, p2.ID, p3.ID, f.FactTypeId, FORMAT_FACT_DATE_SIMPLE(f.Date), f.Text, f.Private{Environment.NewLine}" +
                                              $"from Place p inner join Fact f on p.Id = f.PlaceID{Environment.NewLine}" +
                                              $"left join Person p1 on f.LinkTableId = 5 and p1.ID = f.LinkId{Environment.NewLine}" +
                                              $"left join Relationship r1 on f.LinkTableId = 7 and r1.ID = f.LinkId{Environment.NewLine}" +
                                              $"left join Person p2 on r1.Person1ID = p2.ID{Environment.NewLine}" +
                                              $"left join Person p3 on r1.Person2ID = p3.ID{Environment.NewLine}" +
                                              $"where p1.ID in (select id from {tableName}) OR p2.ID in (select id from {tableName}) OR p3.ID in (select id from {tableName})";
                            using (SQLiteDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // NULL person columns become 0 and are filtered out, so a
                                    // person fact yields one ID and a relationship fact up to two.
                                    // A NULL Private value reads as false.
                                    res.Add((
                                        reader.GetInt64(0),
                                        reader.IsDBNull(1) ? null : reader.GetString(1),
                                        new long[] {reader.IsDBNull(2) ? 0 : reader.GetInt64(2), reader.IsDBNull(3) ? 0 : reader.GetInt64(3), reader.IsDBNull(4) ? 0 : reader.GetInt64(4)}.Where(x => x != 0).ToList(),
                                        reader.GetInt64(5),
                                        reader.IsDBNull(6) ? null : reader.GetString(6),
                                        reader.IsDBNull(7) ? null : reader.GetString(7),
                                        !reader.IsDBNull(8) && reader.GetBoolean(8)));
                                }
                            }
                        }
                    });
            }

            return res;
        }

        #endregion

        /// <summary>
        /// Returns every Name in the Place table in the order SQLite yields them; duplicate names
        /// are kept.
        /// </summary>
        public IList<string> GetAllPlaceNames()
        {
            List<string> result = new List<string>();

            ExecuteCommandSync(connection =>
                               {
                                   if (connection == null)
                                       return;

                                   DoCommitIfRequired(connection);
                                   string query = "SELECT Name FROM " + TableName;

                                   using (ICacheSlot<SQLiteCommand> cmd = GetSQLiteCommand(query))
                                       using (SQLiteDataReader dataReader = cmd.Object.ExecuteReader())
                                           while (dataReader.Read())
                                               result.Add(dataReader.GetString(0));
                               });

            return result;
        }
    }
}
