/*
 * Keeps dynamic filter items in the DynamicFilterItem table and manages the side tables tied to
 * each item: FilterItemList_<id> tables of IDs, and tag list tables keyed by an item ID or a Guid.
 * Items of a filter form a tree through ParentItem, where 0 marks a top-level item, and siblings
 * are ordered by OrderNum. AddDynamicFilterItem gets OrderNum from NextOrderNum, and
 * GetApplyFilterData reads the items' SQL back in that order. Most database work runs in
 * ExecuteCommandSync lambdas that return early on a null connection. Copying and dropping list
 * tables also writes journal entries when IsJournalAllowed permits.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System;
using System.Data.Common;
using System.Text;
using FTM.Data.DF.DataObjectProvider.Journal;
using Newtonsoft.Json;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
  internal class SQLiteDynamicFilterItemProvider : SQLiteDataObjectProvider, IDynamicFilterItemProvider
  {
    /// <summary>
    /// Prefix of the per-item ID list tables, so item 42 gives FilterItemList_42. The methods below
    /// build these names from the same literal text.
    /// </summary>
    public const string TableFilterItemTemplateName = "FilterItemList_";

    /// <summary>
    /// Format for tag list table names; the argument is an int item ID or a Guid in "N" form, so
    /// item 7 gives FilterItemTagList_7.
    /// </summary>
    public static readonly string TagListTableNameFormat = "FilterItemTagList_{0}";

    public SQLiteDynamicFilterItemProvider(ISQLiteDatabaseManager databaseManager)
      : base(databaseManager)
    {
    }

    public override string TableName => "DynamicFilterItem";

    /// <summary>
    /// Every column defaults to 0, FilterJson and FilterSQL included; a ParentItem of 0 is what the
    /// queries below treat as a top-level item.
    /// </summary>
    protected override IDictionary<string, object> DefaultValues()
    {
      return new Dictionary<string, object>()
      {
        {
          "FilterID",
          (object) 0
        },
        {
          "FilterJson",
          (object) 0
        },
        {
          "FilterSQL",
          (object) 0
        },
        {
          "OperationID",
          (object) 0
        },
        {
          "IncludeID",
          (object) 0
        },
        {
          "IncludeFilter",
          (object) 0
        },
        {
          "OrderNum",
          (object) 0
        },
        {
          "ParentItem",
          (object) 0
        }
      };
    }

    /// <summary>
    /// Inserts one item row, commits, and returns the new row ID cast to int. OrderNum is worked
    /// out by NextOrderNum before the insert, so the new item sorts after its existing siblings.
    /// </summary>
    public int AddDynamicFilterItem(int FilterID, string json, string sql, int operationID, int includeID, int includeFilter, int parent)
    {
      // The item goes last among its parent's items.
      long id = this.CreateObjectWithData(new Dictionary<string, object>()
      {
        {"FilterID", FilterID}, {"FilterJson", json}, {"FilterSQL", sql}, {"OperationID", operationID}, {"IncludeID", includeID},
        {"IncludeFilter", includeFilter}, {"OrderNum", this.NextOrderNum(FilterID, parent)}, {"ParentItem", parent}
      });
      this.Commit();
      return (int) id;
    }

    /// <summary>
    /// Returns one more than the highest OrderNum among rows with the same FilterID and parentItem.
    /// For example, siblings numbered 1, 2 and 5 give 6. With no siblings the result is 1, and it
    /// is also 1 when the connection is null, because orderNum stays 0.
    /// </summary>
    public int NextOrderNum(int filterID, int parentID)
    {
      int orderNum = 0;
      this.ExecuteCommandSync((Action<SQLiteConnection>) (conn =>
      {
        if (conn == null)
          return;
        // The `as` cast passes null when the database queue is not an ISQLiteCommandCacheManager.
        this.DoCommitIfRequired(conn, this.DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        // string.Format has no arguments here and returns the text unchanged; both values are
        // bound as named parameters below.
        using (ICacheSlot<SQLiteCommand> sqliteCommand = this.GetSQLiteCommand(string.Format("SELECT Max(OrderNum) FROM " + this.TableName + " WHERE FilterID = @filterID AND parentItem = @parentID;")))
        {
          sqliteCommand.Object.Parameters.Add(new SQLiteParameter()
          {
            ParameterName = "@parentID",
            Value = (object)parentID
          });
          sqliteCommand.Object.Parameters.Add(new SQLiteParameter()
          {
            ParameterName = "@filterID",
            Value = (object)filterID
          });
          object obj = ((DbCommand)sqliteCommand.Object).ExecuteScalar();
          // MAX over no matching rows yields one NULL value, which arrives as DBNull; that case
          // leaves orderNum at 0.
          if (obj != null && !DBNull.Value.Equals(obj))
          {
            orderNum = IntegralUnboxing.ToInt32(obj);
          }
        }
      }));
      return orderNum + 1;
    }

    /// <summary>
    /// Hands the request to the separate DynamicFilterProvider and adds nothing of its own.
    /// </summary>
    public IEnumerable<long> GetDynamicFilterPersons(int filterID)
    {
      return this.DatabaseManager.DynamicFilterProvider.GetDynamicFilterPersons(filterID);
    }

    /// <summary>
    /// Uses filterID as this table's row ID, fetches that row, and returns its FilterJson value
    /// untyped.
    /// </summary>
    public object GetFilterItemJSON(int filterID)
    {
      return this.GetObject(filterID)["FilterJson"];
    }

    /// <summary>
    /// Lists every top-level item (parentItem = 0) as an (ID, name) pair, taking the name from the
    /// "Name" property of the item's JSON. A NULL ID gives 0 and a NULL JSON gives an empty name.
    /// </summary>
    public List<Tuple<int, string>> GetDynamicFilterItems()
    {
      List<Tuple<int, string>> allFilters = new List<Tuple<int, string>>();
      ExecuteCommandSync(conn =>
      {
        if (conn == null) return;
        DoCommitIfRequired(conn, DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        using (var cacheCommand = this.GetSQLiteCommand($"Select ID, FilterJson FROM {this.TableName} WHERE parentItem = 0;"))
        {
          using (var reader = cacheCommand.Object.ExecuteReader())
          {
            while (reader.Read())
            {
              int id = 0;
              string nameStr = String.Empty;
              if (!reader.IsDBNull(0))
              {
                id = reader.GetInt32(0);
              }
              if (!reader.IsDBNull(1))
              {
                // Parsed as dynamic, so JSON such as {"Name":"Cousins"} yields the name "Cousins"
                // without a declared type.
                dynamic filterJSON = JsonConvert.DeserializeObject(reader.GetString(1));
                nameStr = filterJSON.Name;
              }
              allFilters.Add(new Tuple<int, string>(id, nameStr));
            }
          }
        }
      });
      return allFilters;
    }

    /// <summary>
    /// Removes the filter's items; its root items (ParentItem 0) go too only when removeRoot is set.
    /// </summary>
    public void RemoveAllFiltersItems(int rootFilterID, bool removeRoot = false)
    {
      // The second placeholder binds removeRoot, so when it is true the OR matches every row of
      // the filter; otherwise only rows with a non-zero ParentItem match. The matching IDs are
      // then removed one at a time through RemoveObject.
      foreach (long id in this.GetObjectIDsByQuery("SELECT ID FROM " + this.TableName + " WHERE FilterID = ? AND (ParentItem <> 0 OR ?);", rootFilterID, removeRoot))
        this.RemoveObject(id);
    }

    /// <summary>
    /// Creates FilterItemList_&lt;toFilterItemID&gt; and copies every ID from
    /// FilterItemList_&lt;fromFilterItemID&gt; into it. The plain CREATE TABLE needs the target not
    /// to exist yet, and the INSERT needs the source table to exist. When journalling is allowed,
    /// it reads back the copied IDs and journals one Create followed by one Insert per ID.
    /// </summary>
    public void CreateAndCopyFilterItemList(int fromFilterItemID, int toFilterItemID)
    {
      string tableNameCreate = string.Format("{0}{1}", (object) "FilterItemList_", (object) toFilterItemID);
      string createQuery = "CREATE TABLE " + tableNameCreate + " (ID INTEGER PRIMARY KEY NOT NULL); ";
      List<long> personsIDsAdded = new List<long>();
      this.ExecuteCommandSync((Action<SQLiteConnection>) (conn =>
      {
        if (conn == null)
          return;
        this.DoCommitIfRequired(conn, this.DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        using (ICacheSlot<SQLiteCommand> sqliteCommand1 = this.GetSQLiteCommand(createQuery))
          ((DbCommand) sqliteCommand1.Object).ExecuteNonQuery();
        using (ICacheSlot<SQLiteCommand> sqliteCommand2 = this.GetSQLiteCommand(string.Format("INSERT INTO {0} SELECT ID FROM {1}{2};", (object) tableNameCreate, (object) "FilterItemList_", (object) fromFilterItemID)))
          ((DbCommand) sqliteCommand2.Object).ExecuteNonQuery();
        // The read-back of the copied IDs is needed only to build journal entries, so it is
        // skipped when journalling is off.
        bool flag = this.IsJournalAllowed();
        if (flag)
        {
          using (ICacheSlot<SQLiteCommand> sqliteCommand = this.GetSQLiteCommand("SELECT ID FROM " + tableNameCreate + ";"))
          {
            using (SQLiteDataReader sqliteDataReader = sqliteCommand.Object.ExecuteReader())
            {
              if (((DbDataReader) sqliteDataReader).HasRows)
              {
                while (((DbDataReader) sqliteDataReader).Read())
                {
                  long int64 = IntegralUnboxing.ToInt64(((DbDataReader) sqliteDataReader).GetValue(0));
                  personsIDsAdded.Add(int64);
                }
              }
            }
          }
        }
        if (!flag)
          return;
        // IfNotExists is computed from the schema text; this CREATE statement has no " IF NOT
        // EXISTS ", so the journal records false.
        this.AddTableOperationToJournal(tableNameCreate, OperationType.Create, (IDictionary<string, object>) new Dictionary<string, object>()
        {
          {
            "Schema",
            (object) createQuery
          },
          {
            "IfNotExists",
            (object) createQuery.Contains(" IF NOT EXISTS ")
          }
        });
        // One dictionary is used for every Insert entry, with its "ID" value overwritten for each
        // person ID in turn.
        Dictionary<string, object> values = new Dictionary<string, object>();
        foreach (long persondId in personsIDsAdded)
        {
          values["ID"] = (object) persondId;
          this.AddOperationToJournal(tableNameCreate, OperationType.Insert, persondId, (IDictionary<string, object>) values);
        }
      }));
    }
    /// <summary>
    /// Drops FilterItemList_&lt;filterItemID&gt; with no error when the table is absent. When
    /// journalling is allowed, it records a Drop with record key 0 and no values.
    /// </summary>
    public void RemoveFilterListIfExists(int filterItemID)
    {
      string tableNameDrop = string.Format("{0}{1}", (object) "FilterItemList_", (object) filterItemID);
      this.ExecuteCommandSync((Action<SQLiteConnection>) (conn =>
      {
        if (conn == null)
          return;
        this.DoCommitIfRequired(conn, this.DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        using (ICacheSlot<SQLiteCommand> sqliteCommand = this.GetSQLiteCommand("DROP TABLE IF EXISTS " + tableNameDrop))
          ((DbCommand) sqliteCommand.Object).ExecuteNonQuery();
        if (!this.IsJournalAllowed())
          return;
        this.AddOperationToJournal(tableNameDrop, OperationType.Drop, 0L, (IDictionary<string, object>) null);
      }));
    }

    /// <summary>
    /// Returns a (table name, item ID) pair for every item with IncludeID = 1, so item 17 yields
    /// ("FilterItemList_17", 17). The name is derived from the ID only, without checking that the
    /// table exists. The query uses a fresh command from the connection rather than the command
    /// cache.
    /// </summary>
    public List<(string tableName, long keyRecord)> GenerateListOfFilterItemsSetTable()
    {
      List<(string, long)> lst = new List<(string, long)>();
      this.ExecuteCommandSync((Action<SQLiteConnection>) (conn =>
      {
        if (conn == null)
          return;
        using (SQLiteCommand sqliteCommand = conn.CreateCommand())
        {
          string str = "SELECT ID FROM " + this.TableName + " WHERE IncludeID = 1";
          sqliteCommand.CommandText = str;
          using (SQLiteDataReader sqliteDataReader = sqliteCommand.ExecuteReader())
          {
            while (((DbDataReader) sqliteDataReader).Read())
            {
              long int64 = IntegralUnboxing.ToInt64(((DbDataReader) sqliteDataReader).GetValue(0));
              string path = string.Format("{0}{1}", (object) "FilterItemList_", (object) int64);
              lst.Add((path, int64));
            }
          }
        }
      }));
      return lst;
    }

    /// <summary>
    /// Creates an empty ID list table for the item; the plain CREATE TABLE fails if the table
    /// already exists. Unlike the copy method, it writes no journal entry.
    /// </summary>
    public void CreateFilterItemList(int filterItemID)
    {
      string name = string.Format("{0}{1}", (object) "FilterItemList_", (object) filterItemID);
      string createQuery = "CREATE TABLE " + name + " (ID INTEGER PRIMARY KEY NOT NULL); ";
      this.ExecuteCommandSync((Action<SQLiteConnection>) (conn =>
      {
        if (conn == null)
          return;
        using (SQLiteCommand sqliteCommand = conn.CreateCommand())
        {
          ((DbCommand) sqliteCommand).CommandText = createQuery;
          ((DbCommand) sqliteCommand).ExecuteNonQuery();
        }
      }));
      // Runs after ExecuteCommandSync returns, so the schema-change notice is sent even when the
      // connection was null and nothing was created.
      this.DatabaseManager.DatabaseSchemaChanged();
    }

    /// <summary>
    /// Returns (FilterSQL, IncludeFilter, TableDependencyMask) for every item of the filter at any
    /// tree level, ordered by OrderNum. NULL columns become an empty string or 0. Rows whose SQL
    /// ends up empty are left out, so a row ("", 1, 4) is skipped.
    /// </summary>
    public List<Tuple<string, int, long>> GetApplyFilterData(int filterID)
    {
      List<Tuple<string, int, long>> applyData = new List<Tuple<string, int, long>>();
      this.ExecuteCommandSync((Action<SQLiteConnection>) (conn =>
      {
        if (conn == null)
          return;
        this.DoCommitIfRequired(conn, this.DatabaseManager.DatabaseQueue as ISQLiteCommandCacheManager);
        using (ICacheSlot<SQLiteCommand> sqliteCommand = this.GetSQLiteCommand("Select FilterSQL, IncludeFilter, TableDependencyMask FROM " + this.TableName + " WHERE FilterID = @filterID ORDER BY OrderNum;"))
        {
          sqliteCommand.Object.Parameters.Add(new SQLiteParameter()
          {
            ParameterName = "@filterID",
            Value = (object) filterID
          });
          using (SQLiteDataReader sqliteDataReader = sqliteCommand.Object.ExecuteReader())
          {
            if (((DbDataReader) sqliteDataReader).HasRows)
            {
              while (((DbDataReader) sqliteDataReader).Read())
              {
                int int32_1 = 0;
                long int64 = 0;
                string str = string.Empty;
                if (!((DbDataReader) sqliteDataReader).IsDBNull(0))
                  str = ((DbDataReader) sqliteDataReader).GetString(0);
                if (!((DbDataReader) sqliteDataReader).IsDBNull(1))
                  int32_1 = ((DbDataReader) sqliteDataReader).GetInt32(1);
                if (!((DbDataReader) sqliteDataReader).IsDBNull(2))
                  int64 = ((DbDataReader) sqliteDataReader).GetInt64(2);
                if (str.Length > 0)
                  applyData.Add(new Tuple<string, int, long>(str, int32_1, int64));
              }
            }
          }
        }
      }));
      return applyData;
    }

    /// <summary>
    /// Creates a table in a database to store the list of tag IDs used for a given filter item.
    /// </summary>
    /// <param name="filterItemId">The id (primary key) of the FilterItem record in the database.</param>
    /// <param name="tagIds">The list of tag IDs to insert into the table in the database.</param>
    /// <returns>The name of the newly created table in the database.</returns>
    public string CreateTagListTable(int filterItemId, int[] tagIds)
    {
      var tableName = string.Format(TagListTableNameFormat, filterItemId);
      ExecuteCommandSync(conn =>
      {
        if (conn == null)
          return;

        // Builds one script that creates the table if missing, empties it, then inserts each tag,
        // so a repeat call replaces the list rather than adding to it. An empty tagIds leaves an
        // empty table, and a repeated ID in tagIds breaks the primary key and makes the insert
        // fail.
        var sb = new StringBuilder("CREATE TABLE IF NOT EXISTS " + tableName + " (ID INTEGER PRIMARY KEY NOT NULL);\n");
        sb.AppendLine("DELETE FROM " + tableName + ";");
        foreach (var id in tagIds)
        {
          sb.AppendLine(string.Format("INSERT INTO {0} (ID) VALUES ({1});", tableName, id));
        }

        // System.Data.SQLite executes each statement of a multi-statement text in turn, so this
        // one command runs the whole script.
        using (var command = new SQLiteCommand(sb.ToString(), conn))
        {
          command.ExecuteNonQuery();
        }
      });
      return tableName;
    }

    /// <summary>
    /// Removes a table from a database that was used to save a tag list for a filter item.
    /// </summary>
    /// <param name="filterItemId">The id (primary key) of the FilterItem record in the database.</param>
    public void DropTagListTable(int filterItemId)
    {
      // Builds the same name that CreateTagListTable uses for this item ID; IF EXISTS makes
      // dropping a missing table a no-op.
      var tableNameDrop = string.Format(TagListTableNameFormat, filterItemId);
      ExecuteCommandSync(conn =>
      {
        if (conn == null)
          return;
        using (var dropCmd = GetSQLiteCommand("DROP TABLE IF EXISTS " + tableNameDrop))
          dropCmd.Object.ExecuteNonQuery();
      });
    }

    /// <summary>
    /// Creates a table in a database to store the list of tag IDs used for a given filter item, but the table is temporary.
    /// </summary>
    /// <param name="tempKey">The unique, temporary key to make the tablename for this temporary table.</param>
    /// <param name="tagIds">The list of tag IDs to insert into the table in the database.</param>
    /// <returns>The name of the newly created table in the database.</returns>
    public string CreateTemporaryTagListTable(Guid tempKey, int[] tagIds)
    {
      // Guid format "N" is 32 hex digits with no hyphens, which keeps the table name a single
      // identifier.
      var tableName = string.Format(TagListTableNameFormat, tempKey.ToString("N"));
      ExecuteCommandSync(conn =>
      {
        if (conn == null)
          return;

        // SQLite keeps a TEMPORARY table in the connection's temp schema; it is visible only on
        // that connection and removed when the connection closes.
        var sb = new StringBuilder("CREATE TEMPORARY TABLE IF NOT EXISTS " + tableName + " (ID INTEGER PRIMARY KEY NOT NULL);\n");
        sb.AppendLine("DELETE FROM " + tableName + ";");
        foreach (var id in tagIds)
        {
          sb.AppendLine(string.Format("INSERT INTO {0} (ID) VALUES ({1});", tableName, id));
        }

        using (var command = new SQLiteCommand(sb.ToString(), conn))
        {
          command.ExecuteNonQuery();
        }
      });
      return tableName;
    }

    /// <summary>
    /// Removes a temporary table from a database that was used to save a temporary tag list for a filter item.
    /// </summary>
    /// <param name="tempKey">The unique, temporary key to make the tablename for this temporary table.</param>
    public void DropTemporaryTagListTable(Guid tempKey)
    {
      // SQLite looks up an unqualified table name in the temp schema first, so this drops the
      // temporary table made by CreateTemporaryTagListTable.
      var tableNameDrop = string.Format(TagListTableNameFormat, tempKey.ToString("N"));
      ExecuteCommandSync(conn =>
      {
        if (conn == null)
          return;
        using (var dropCmd = GetSQLiteCommand("DROP TABLE IF EXISTS " + tableNameDrop))
          dropCmd.Object.ExecuteNonQuery();
      });
    }

    /// <summary>
    /// Returns the tag list  (array of tag IDs) that are associated with the given FilterItem record.
    /// </summary>
    /// <param name="filterItemId">The id (primary key) of the FilterItem record in the database.</param>
    /// <returns>The list of tag IDs associated with the FilterItem.</returns>
    public int[] GetTagList(int filterItemId)
    {
      var tableName = string.Format(TagListTableNameFormat, filterItemId);
      return ReadTagList(tableName);
    }

    /// <summary>
    /// Reads the temporary list made by CreateTemporaryTagListTable for the same Guid.
    /// </summary>
    public int[] GetTagList(Guid tempKey)
    {
      var tableName = string.Format(TagListTableNameFormat, tempKey.ToString("N"));
      return ReadTagList(tableName);
    }

    /// <summary>
    /// Reads every ID in the named table into an array, and an empty table gives an empty array.
    /// This runs outside ExecuteCommandSync with a cached command, and a missing table makes the
    /// query fail rather than return an empty array.
    /// </summary>
    private int[] ReadTagList(string tableName)
    {
      var retVal = new List<int>();
      using (var sqliteCommand = GetSQLiteCommand("SELECT ID FROM " + tableName + ";"))
      {
        using (var reader = sqliteCommand.Object.ExecuteReader())
        {
          if (reader.HasRows)
          {
            while (reader.Read())
            {
              var tagId = IntegralUnboxing.ToInt32(reader.GetValue(0));
              retVal.Add(tagId);
            }
          }
        }
      }
      return retVal.ToArray();
    }
  }
}
