/*
 * Keeps dynamic filter rows (name, type, colour, frozen flag and a ResultSetIsReady staleness
 * flag) in the DynamicFilter table of a SQLite database. It works out a filter's members by
 * running each of its items' SQL fragments in order against a per-request temporary ID table, then
 * reading the distinct IDs back. RefreshFilter stores that result through the ID provider taken
 * from the database manager, and the invalidation methods clear ResultSetIsReady so that stored
 * results are known to be stale. Colour lookups join a person's filter-group memberships from the
 * ID provider with the filter rows kept here. Most database work runs through ExecuteCommandSync,
 * skips silently when no connection is given, and first commits pending cached commands with
 * DoCommitIfRequired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Data.SQLite;
using Newtonsoft.Json;

using static System.String;
using System.Drawing;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  internal class SQLiteDynamicFilterProvider : SQLiteDataObjectProvider, IDynamicFilterProvider
  {

    public const string ProviderTableName = "DynamicFilter";

    public IDynamicFilterIdProviderFactory DynamicFilterIdProviderFactory { get; }

    public SQLiteDynamicFilterProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager)
    {
      // The database manager must also implement IDynamicFilterIdProviderFactory; otherwise this
      // cast throws InvalidCastException and the provider is never built.
      this.DynamicFilterIdProviderFactory = (IDynamicFilterIdProviderFactory)databaseManager;
    }

    public override string TableName => ProviderTableName;
    /// <summary>
    /// Baseline column values that FillValues overlays with caller data; a null Colors marks an
    /// uncoloured filter. ResultSetIsReady is not set here.
    /// </summary>
    protected override IDictionary<string, object> DefaultValues()
    {
      return new Dictionary<string, object>
      {
        {"Name", 0},
        {"Type", 0},
        {"RootPersonID", 0},
        {"Colors", null},
        {"IsFrozen", 0}
      };
    }

    #region IDynamicFilterProvider
    int IDynamicFilterProvider.AddDynamicFilter(string name, DynamicFilterType type, Color? color, bool frozen)
    {
      // The colour is kept as its ARGB number; no colour leaves Colors empty (an uncoloured filter).
      long id = CreateObjectWithData(new Dictionary<string, object>
      {
        {"Name", name}, {"Type", (int)type}, {"Colors", color?.ToArgb().ToString()}, {"IsFrozen", frozen}
      });
      // Committed at once, so the new row is visible to the queries that follow.
      Commit();
      return (int)id;
    }

    void IDynamicFilterProvider.Froze(int filterID)
    {
      SetFilterFlag(filterID, "IsFrozen", true);
    }

    void IDynamicFilterProvider.Unfroze(int filterID)
    {
      SetFilterFlag(filterID, "IsFrozen", false);
    }

    /// <summary>
    /// The column name is put straight into the SQL text, so callers pass only fixed column names
    /// from this class. The value and ID go in as parameters. Pending cached commands are committed
    /// first, so the update lands on top of them.
    /// </summary>
    private void SetFilterFlag(int filterID, string column, bool value)
    {
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        using (var cacheCommand = this.GetSQLiteCommand($"update {TableName} set {column} = @value where ID = @id"))
        {
          cacheCommand.Object.Parameters.AddWithValue("value", value);
          cacheCommand.Object.Parameters.AddWithValue("id", filterID);
          cacheCommand.Object.ExecuteNonQuery();
        }
      });
    }
    #endregion IDynamicFilterProvider

    public List<Tuple<int, string>> GetDynamicFilterItems()
    {
      return DatabaseManager.DynamicFilterItemProvider.GetDynamicFilterItems();
    }

    public void RemoveAllFiltersItems(int rootFilterID, bool removeRoot = false)
    {
      DatabaseManager.DynamicFilterItemProvider.RemoveAllFiltersItems(rootFilterID, removeRoot);
    }

    #region Dynamic Filter Request

    private string CreateTemporaryTableForRequest()
    {
      // The "N" format gives 32 hex digits with no hyphens. The name is then a plain identifier
      // and unique to each request.
      string tempTableName = $"DynamicFilterTemp_{Guid.NewGuid().ToString("N")}";
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        using (SQLiteCommand command = conn.CreateCommand())
        {
          // The ID column has no unique constraint, so repeated IDs can build up; GetIDsFromTable
          // collapses them with DISTINCT.
          command.CommandText = String.Format("CREATE TEMPORARY TABLE {0} (ID INTEGER);", tempTableName);
          command.ExecuteNonQuery();
        }
      });
      return tempTableName;
    }

    private void DropTemporaryTable(string tableName)
    {
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        using (SQLiteCommand command = conn.CreateCommand())
        {
          command.CommandText = String.Format("DROP TABLE IF EXISTS {0};", tableName);
          command.ExecuteNonQuery();
        }
      });
    }

    private List<int> GetIDsFromTable(string tableName)
    {
      List<int> idList = new List<int>();
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        using (SQLiteCommand command = conn.CreateCommand())
        {
          command.CommandText = String.Format("SELECT DISTINCT ID FROM {0};", tableName);
          using (var reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              // NULL IDs produced by a fragment are skipped rather than read as numbers.
              if (!reader.IsDBNull(0))
              {
                idList.Add(reader.GetInt32(0));
              }
            }
          }
        }
      });
      return idList;
    }



    /// <summary>
    /// When including, sqlRequest must be a complete SELECT of one ID column, because it is
    /// appended to INSERT. When excluding, it is placed inside IN (...). Any failure, including a
    /// syntax error in the fragment, is rethrown as DataIsNotAvailableException with the original
    /// as inner exception.
    /// </summary>
    private void RunFilterSQL(string tableName, string sqlRequest, bool includeFilter)
    {
      try
      {
        ExecuteCommandSync(conn =>
        {
          if (conn == null) return;
          DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
          using (SQLiteCommand command = conn.CreateCommand())
          {
            if (includeFilter)
            {
              command.CommandText = String.Format("INSERT OR IGNORE INTO {0} {1}", tableName, sqlRequest);
            }
            else
            {
              command.CommandText = String.Format("DELETE FROM {0} WHERE ID IN ({1})", tableName, sqlRequest);
            }
            command.ExecuteNonQuery();
          }
        });
      }
      catch (Exception ex)
      {
        throw new DataIsNotAvailableException("", ex);
      }
    }

    #region GetPersonsFromFilter
    public List<int> GetPersonsFromFilterData(List<Tuple<string, int>> applyData)
    {
      List<int> personIDs = new List<int>();
      // Null or empty input returns an empty list without touching the database.
      if (applyData == null || applyData.Count() == 0)
      {
        return personIDs;
      }

      string tableName = CreateTemporaryTableForRequest();
      // Order matters. Each exclusion removes only IDs added by earlier items, and a later
      // inclusion can add them back. Example: [(selA,1),(selB,0)] gives A minus B, while
      // [(selB,0),(selA,1)] gives all of A.
      foreach (var filterData in applyData)
      {
        // Item2 above 0 means include; 0 or negative means exclude.
        RunFilterSQL(tableName, filterData.Item1, filterData.Item2 > 0);
      }
      personIDs = GetIDsFromTable(tableName);
      DropTemporaryTable(tableName);
      return personIDs;

    }

    /// <summary>
    /// Keeps the SQL and include flag of each triple and drops the third (long) element, which
    /// evaluation does not use.
    /// </summary>
    private List<Tuple<string, int>> RemoveTableMask(List<Tuple<string, int, long>> applyFilterData)
    {
      return applyFilterData.Select(i3 => Tuple.Create(i3.Item1, i3.Item2)).ToList();
    }

    public List<int> GetPersonsFromFilter(int filterID)
    {
      // Needs the item provider to be the SQLite implementation; any other type gives null here
      // and the call throws.
      var data = (DatabaseManager.DynamicFilterItemProvider as SQLiteDynamicFilterItemProvider).GetApplyFilterData(filterID);
      return GetPersonsFromFilterData(RemoveTableMask(data));
    }
    #endregion

    #region RefreshFilter
    /// <summary>
    /// The result is computed before the stored set is deleted, so a failed evaluation throws
    /// before the old stored set is removed. filterColored chooses which of the ID provider's
    /// stored sets is replaced.
    /// </summary>
    public void RefreshFilter(int filterID, bool filterColored)
    {
      List<int> personIDs = new List<int>();
      var data = (DatabaseManager.DynamicFilterItemProvider as SQLiteDynamicFilterItemProvider).GetApplyFilterData(filterID);
      personIDs = GetPersonsFromFilterData(RemoveTableMask(data));
      var idProvider = DynamicFilterIdProviderFactory.GetDynamicFilterIdProvider();
      idProvider.DeleteAllRecords(filterID, filterColored);
      idProvider.InsertPersonGroupList(filterID, filterColored, personIDs.ConvertAll(i => (long)i));
      // The stored result is current again until InvalidateFilters marks it stale.
      SetFilterFlag(filterID, "ResultSetIsReady", true);
    }

    /// <summary>
    /// Reads the stored set without recomputing it, so the result may be stale while
    /// ResultSetIsReady is 0.
    /// </summary>
    public IEnumerable<long> GetDynamicFilterPersons(int filterID)
    {
      return DynamicFilterIdProviderFactory.GetDynamicFilterIdProvider().Persons(filterID);
    }

    #endregion

    #endregion

    /// <summary>
    /// Example: {Name:"X", Persons:[...]} becomes {Name:"X", Type:0, RootPersonID:0, Colors:null,
    /// IsFrozen:0}. "Persons" is never copied over the defaults, but it is kept when DefaultValues
    /// returns null.
    /// </summary>
    protected override IDictionary<string, object> FillValues(IDictionary<string, object> initialValues)
    {
      var defaultValues = DefaultValues();
      if (defaultValues != null)
      {
        foreach (var value in initialValues.Where(value => value.Key != "Persons"))
        {
          defaultValues[value.Key] = value.Value;
        }
      }
      else
      {
        defaultValues = initialValues;
      }
      return defaultValues;
    }

    #region Filter item list

    /// <summary>
    /// Returns -1 when the connection is null, the FilterItemList_{id} table is missing, or the
    /// count query throws; otherwise returns the row count.
    /// </summary>
    public Int32 GetPersonsCountInFilterItemList(Int32 filterItemId)
    {
      string tableFilterItemName = $"FilterItemList_{filterItemId}";
      var iRes = -1;
      try
      {
        ExecuteCommandSync(conn =>
        {
          if (conn == null) return;
          DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
          if (!SQLiteHelpers.IsTableExist(conn, tableFilterItemName, false))
            return;
          using (SQLiteCommand command = conn.CreateCommand())
          {
            string sqlString = "SELECT COUNT(*) FROM " + tableFilterItemName;
            command.CommandText = sqlString;
            iRes = (command.ExecuteScalar()).ToInt32();
          }

        });
      }
      catch (Exception)
      {
        iRes = -1;
      }
      return iRes;
    }

    /// <summary>
    /// Writes the IDs into a GUID-named temporary table and returns its name for later queries.
    /// That name does not follow the FilterItemList_{number} pattern that the two ID-based methods
    /// look up.
    /// </summary>
    public String CreateTempFilterItemListWithIDs(List<int> personIDs)
    {
      string tableFilterItemName = $"FilterItemList_{Guid.NewGuid().ToString("N")}";
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        conn.WriteListIntoTemporaryTable<int>(personIDs, tableFilterItemName, null, false, false);
      });
      return tableFilterItemName;
    }

    public List<Int64> GetPersonsFromFilterItemList(Int32 filterItemId)
    {
      string tableFilterItemName = $"FilterItemList_{filterItemId}";
      var lRes = new List<long>();
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        // A missing table gives an empty list, not an error.
        if (!SQLiteHelpers.IsTableExist(conn, tableFilterItemName, false))
          return;
        using (SQLiteCommand command = conn.CreateCommand())
        {
          string sqlString = "SELECT ID FROM " + tableFilterItemName;
          command.CommandText = sqlString;
          using (var reader = command.ExecuteReader())
          {
            if (reader.HasRows)
            {
              while (reader.Read())
              {
                var foundID = (reader.GetValue(0)).ToInt64();
                lRes.Add(foundID);
              }
            }
          }
        }
      });
      return lRes;
    }
    #endregion




    private const string _invalidateFiltersSql = @"
with DFstoInvalidate as (
select df1.ID from DynamicFilter df1 where df1.Type > 1 and @invalidateCCs = 1 and df1.ResultSetIsReady
union all
select df.ID from DynamicFilter df, DynamicFilterItem dfi
  where not df.IsFrozen and df.ResultSetIsReady and df.ID = dfi.FilterID and (dfi.TableDependencyMask & @mask) <> 0)
update DynamicFilter set ResultSetIsReady = 0 where DynamicFilter.ID in DFstoInvalidate";


    public int InvalidateFilters(long changedTablesMask, bool invalidateCCs)
    {
      // Commits pending item changes first, so the join sees the current DynamicFilterItem rows.
      DatabaseManager.DynamicFilterItemProvider.Commit();
      int updatedRows = 0;
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        using (var cacheCommand = this.GetSQLiteCommand(_invalidateFiltersSql))
        {
          cacheCommand.Object.Parameters.AddWithValue("invalidateCCs", invalidateCCs ? 1 : 0);
          cacheCommand.Object.Parameters.AddWithValue("mask", changedTablesMask);
          // The return value is the number of filter rows switched to not ready.
          updatedRows = cacheCommand.Object.ExecuteNonQuery();
        }
      });
      return updatedRows;
    }

    public long? GetInvalidColorFilter()
    {
      long? res = null;
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        // Returns one coloured filter whose result is not ready: types above 0 whether frozen or
        // not, and type 0 only when unfrozen. LIMIT 1 applies to the whole union. Colors <> ''
        // also leaves out NULL colours, because a comparison with NULL is never true.
        string query = $@"select ID from {TableName} where type > 0 and Colors <> '' and ifnull(resultSetIsReady, 0) = 0 union all select ID from {TableName} where type=0 and ifnull(IsFrozen, 0) = 0 and Colors <> '' and ifnull(resultSetIsReady, 0) = 0  limit 1";
        using (var cacheCommand = this.GetSQLiteCommand(query))
        {
          var resObject = cacheCommand.Object.ExecuteScalar();
          res = resObject.ToNInt64();
        }
      });
      return res;
    }

    public void InvalidateAllFilters()
    {
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        // Marks every filter stale, whatever its type, colour or frozen state.
        string query = "update " + TableName + " set ResultSetIsReady = 0 ";
        using (var cacheCommand = this.GetSQLiteCommand(query))
        {
          cacheCommand.Object.ExecuteNonQuery();
        }
      });
    }

    public void InvalidateNonColoredFilters()
    {
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        // Marks only uncoloured filters stale; a NULL and an empty Colors both count as
        // uncoloured.
        string query = "update " + TableName + " set ResultSetIsReady = 0 where Colors is null or Colors = ''";
        using (var cacheCommand = this.GetSQLiteCommand(query))
        {
          cacheCommand.Object.ExecuteNonQuery();
        }
      });
    }

    public List<DynamicFilterPersonColorInfo> GetColorsForPerson(long personID)
    {
      List<DynamicFilterPersonColorInfo> result = null;

      List<(long filterID, long groupID)> personColors = DynamicFilterIdProviderFactory.GetDynamicFilterIdProvider().GetColorsForPerson(personID);
      // Returns null rather than an empty list when the person is in no filter group or no
      // connection is given.
      if (personColors?.Count > 0)
      {
        ExecuteCommandSync(conn =>
        {
          if (conn == null) return;
          DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
          result = GetColorsForPerson(conn, personColors);
        });
      }

      return result;
    }

    /// <summary>
    /// The continuation reads t.Result, which throws AggregateException if the ID-provider task
    /// faulted. The catch rethrows the inner exception, so the returned task faults with it.
    /// Cancellation is checked only just before querying.
    /// </summary>
    public Task<List<DynamicFilterPersonColorInfo>> GetColorsForPersonAsync(long personID, CancellationToken ct = default(CancellationToken))
    {
      return DynamicFilterIdProviderFactory.GetDynamicFilterIdProvider().GetColorsForPersonAsync(personID, ct).ContinueWith((t) =>
      {
        try
        {
          List<(long filterID, long groupID)> personColors = t.Result;
          List<DynamicFilterPersonColorInfo> result = null;

          if (personColors?.Count > 0)
          {
            ExecuteCommandSync(conn =>
            {
              if (conn == null) return;
              ct.ThrowIfCancellationRequested();
              DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
              result = GetColorsForPerson(conn, personColors);
            });
          }

          return result;
        }
        catch (AggregateException ex)
        {
          throw ex.InnerException;
        }
      });
    }

    private List<DynamicFilterPersonColorInfo> GetColorsForPerson(SQLiteConnection conn, List<(long filterID, long groupID)> personColors)
    {
      Dictionary<long, (int type, string colors, bool isFrozen, bool ccInvalidFlag)> filters = new Dictionary<long, (int, string, bool, bool)>();
      // The IDs are numbers, so the list holds only digits and commas. Example: pairs
      // (5,1),(5,2),(7,3) give "5,7".
      var filterIDs = String.Join(",", personColors.Select(persColorInfo => persColorInfo.filterID).Distinct());
      using (var cmd = new SQLiteCommand($"SELECT ID, Type, Colors, IsFrozen, ResultSetIsReady FROM {TableName} WHERE ID IN ({filterIDs})", conn))
      {
        using (var cmdReader = cmd.ExecuteReader())
        {
          while (cmdReader.Read())
          {
            long filterID = cmdReader.GetValue(0).ToInt64();
            int type = cmdReader.GetValue(1).ToInt32();
            string colors = cmdReader.GetValue(2) as string;
            object colorFrozenObj = cmdReader.GetValue(3);
            // A NULL IsFrozen or ResultSetIsReady is read as false.
            bool colorFrozen = !DBNull.Value.Equals(colorFrozenObj) && (bool)colorFrozenObj;
            object colorReadyObj = cmdReader.GetValue(4);
            bool colorReady = !DBNull.Value.Equals(colorReadyObj) && (bool)colorReadyObj;
            filters.Add(filterID, (type, colors, colorFrozen, colorReady));
          }
        }
      }

      var rslt = new List<DynamicFilterPersonColorInfo>();
      // The output follows the order of personColors. Pairs whose filter row was not found are
      // dropped.
      foreach (var persColorInfo in personColors)
      {
        if (filters.TryGetValue(persColorInfo.filterID, out var filterDesc))
        {
          rslt.Add(new DynamicFilterPersonColorInfo(
              persColorInfo.groupID,
              filterDesc.colors,
              persColorInfo.filterID,
              filterDesc.type,
              filterDesc.isFrozen,
              filterDesc.ccInvalidFlag));
        }
      }
      return rslt;
    }

    #region IDynamicFilterProvider

    /// <summary>
    /// Subscriptions go to the manager's DynamicFilterIdProvider events. Unregister with the same
    /// delegate instance to remove one.
    /// </summary>
    public void RegisterContentWillBeChangedHandler(EventHandler<ContentChangedArgs> handler)
    {
      DatabaseManager.DynamicFilterIdProvider.ContentWillBeChanged += handler;
    }

    public void UnregisterContentWillBeChangedHandler(EventHandler<ContentChangedArgs> handler)
    {
      DatabaseManager.DynamicFilterIdProvider.ContentWillBeChanged -= handler;
    }

    public void RegisterContentChangedHandler(EventHandler<ContentChangedArgs> handler)
    {
      DatabaseManager.DynamicFilterIdProvider.ContentHasBeenChanged += handler;
    }

    public void UnregisterContentChangedHandler(EventHandler<ContentChangedArgs> handler)
    {
      DatabaseManager.DynamicFilterIdProvider.ContentHasBeenChanged -= handler;
    }

    #endregion

  }
}
