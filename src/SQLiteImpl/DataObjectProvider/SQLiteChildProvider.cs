/*
 * Reads and writes the ChildRelationship table, in which each row links a person (PersonID) to a
 * Relationship row and carries nature codes, an order and a Preferred flag. Several methods run
 * SQL directly through the database queues instead of going through per-object changes. When
 * journaling is allowed, each such bulk UPDATE is mirrored by one journal Update entry per
 * affected ID, so the journal records the same values. GetRelationshipsWithParentByNature builds a
 * derived SELECT and hands it to SQLiteSortedWithSelectionDataProvider for sorting.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;

using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Runtime.CompilerServices;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
	class SQLiteChildProvider:SQLiteDataObjectProvider, IChildProvider
	{
		public SQLiteChildProvider(ISQLiteDatabaseManager databaseManager) : base(databaseManager) 
		{
			// The property below has only a getter, so this assignment is the only place it is
			// set, and it is true for every instance.
			IsNeedUpdateLatestLocalChanges = true;
		}

		public override string TableName
		{
			get {return "ChildRelationship";}
		}

		/// <summary>
		/// Commits the Person and Relationship providers, whose rows this table refers to through
		/// PersonID and RelationshipID.
		/// </summary>
		protected override void CommitConstraints()
		{
			this.DatabaseManager.PersonProvider.Commit();
			this.DatabaseManager.RelationshipProvider.Commit();
		}

		protected override bool IsNeedUpdateLatestLocalChanges { get; }
		protected override IDictionary<string, object> DefaultValues()
		{
			return new Dictionary<string, object>
			{
				{"PersonID", 0},
				{"RelationshipID", 0},
				{"Preferred", 0},
				{"Nature1", 0},
				{"Nature2", 0},
				{"ChildOrder", 0},
				{"Private", 0}
			};
		}
		
		/// <summary>
		/// Sets ChildOrder to 0 on every row with one UPDATE. If journaling is allowed, it then
		/// reads every ID through the always-true filter "1 = 1" and journals ChildOrder 0 for each
		/// one. A null connection makes the whole call do nothing.
		/// </summary>
		public void ClearChildSortOrder()
		{
			ExecuteCommandSync(conn =>
			{
				if (conn == null)
				{
					return;
				}
				using (var cache = GetSQLiteCommand("UPDATE " + this.TableName + " SET ChildOrder = 0"))
				{
					cache.Object.ExecuteNonQuery();
				}
				if (this.IsJournalAllowed())
				{
					var idsList = this.GetIdOfObjectsByFilter("1 = 1");
					if (idsList != null)
					{
						var valuesDictionary = new Dictionary<string, object>
						{
							{"ChildOrder", 0}
						};
						foreach (var id in idsList)
						{
							this.AddOperationToJournal(FTM.Data.DF.DataObjectProvider.Journal.OperationType.Update, id, valuesDictionary);
						}
					}
				}
			});
		}

		/// <summary>
		/// Commits first so pending rows are included, then streams each row on LongOperationQueue,
		/// or on MainOperationQueue when asked. The callback receives relationshipId first and
		/// personId second, the reverse of the column order.
		/// </summary>
		public void IterateChildRelationship(Action<long, long> callback, bool useMainOperationQueue = false)
		{
			Commit();
			string sql = String.Format("SELECT PersonID, RelationshipID FROM {0}", this.TableName);
			Action<SQLiteDataReader> readAction = sqReader =>
			{
				long personId = sqReader.GetInt64(0);
				long relationshipId = sqReader.GetInt64(1);
				callback(relationshipId, personId);
			};
			RunQueryWithAction(readAction, sql, useMainOperationQueue ? this.MainOperationQueue : this.LongOperationQueue);
		}

		/// <summary>
		/// Marks one of a person's child relationships as preferred only if none of them is
		/// preferred yet. Example: person 5 has rows 10 and 11, neither preferred, and
		/// childRelationshipID is 11: row 10 gets Preferred 0, row 11 gets 1, and [10, 11] is
		/// returned. If row 10 were already preferred, nothing changes and an empty list is
		/// returned.
		/// </summary>
		public IList<long> SetPreferredChildRelationshipIfAbsent(long personID, long childRelationshipID, DateTime? updateTime = null)
		{
			IList<long> result = new List<long>();
			ExecuteCommandSync(conn =>
			{
				if (conn == null)
				{
					return;
				}

				ISQLiteCommandCacheManager cacheManager = this.MainOperationQueue as ISQLiteCommandCacheManager;
				PrepareBeforeRead(conn, cacheManager);

				var personIdParam = new SQLiteParameter { Value = personID };
				var relationshipIdParam = new SQLiteParameter { Value = childRelationshipID };
				// Without a given time, the current UTC time is used, and that same value goes to
				// both the rows and the journal entries.
				if (!updateTime.HasValue)
				{
					updateTime = DateTime.UtcNow;
				}
				var updateTimeParam = new SQLiteParameter { Value = updateTime };

				// changesCount is the UPDATE's row count. It is 0 when a preferred row already
				// exists or the person has no rows, and in that case no IDs are returned.
				var changesCount = UpdatePreferred(relationshipIdParam, updateTimeParam, personIdParam);
				if (changesCount > 0)
				{
					string sql = "SELECT ChildRelationship.ID FROM ChildRelationship WHERE PersonID = ?";
					using (var cacheSlot = this.GetSQLiteCommand(sql))
					{
						cacheSlot.Object.Parameters.Add(personIdParam);
						using (var reader = cacheSlot.Object.ExecuteReader())
						{
							while (reader.Read())
							{
								result.Add(reader.GetInt64(0));
							}
						}
					}
				}
			});

			return result;
		}

		/// <summary>
		/// Journal values are read before the UPDATE because afterwards the NOT EXISTS condition is
		/// false and the same SELECT would find no rows.
		/// </summary>
		private int UpdatePreferred(SQLiteParameter relationshipIdParam, SQLiteParameter updateTimeParam,
			SQLiteParameter personIdParam)
		{
			IEnumerable<PreferredChanges> preferredChangesEnumerable = Enumerable.Empty<PreferredChanges>();
			if (IsJournalAllowed())
			{
				preferredChangesEnumerable = GetPreferredChanges(relationshipIdParam, personIdParam);
			}
			// "(ID = ?)" evaluates to 1 for the chosen row and 0 for its siblings. personIdParam
			// is bound twice, once for the outer WHERE and once for the subquery.
			string sql = "UPDATE " + this.TableName + " SET Preferred = (ID = ?), " +
						 "    UpdateDate = ? WHERE PersonID = ? AND NOT EXISTS(SELECT CR.ID FROM " + this.TableName +
						 " as CR WHERE CR.PersonID = ? AND CR.Preferred = 1)";
			using (var cacheSlot = GetSQLiteCommand(sql))
			{
				cacheSlot.Object.Parameters.Add(relationshipIdParam);
				cacheSlot.Object.Parameters.Add(updateTimeParam);
				cacheSlot.Object.Parameters.Add(personIdParam);
				cacheSlot.Object.Parameters.Add(personIdParam);
				var result = cacheSlot.Object.ExecuteNonQuery();
				// Clears the parameters so the cached command does not keep these four for its
				// next use.
				cacheSlot.Object.Parameters.Clear();
				
				if (IsJournalAllowed())
				{
					foreach (var pair in preferredChangesEnumerable)
					{
						var valuesDictionary = new Dictionary<string, object>
						{
							{"Preferred", pair.IsPreferred},
							{"UpdateDate", updateTimeParam.Value}
						};
						this.AddOperationToJournal(FTM.Data.DF.DataObjectProvider.Journal.OperationType.Update, pair.Id, valuesDictionary);
					}
				}

				return result;
			}
		}
		
		/// <summary>
		/// Uses the same WHERE as the UPDATE and returns each row ID with whether that row will
		/// become preferred. Rows whose ID reads as null are skipped.
		/// </summary>
		private IList<PreferredChanges> GetPreferredChanges(SQLiteParameter relationshipIdParam, SQLiteParameter personIdParam)
		{
			var result = new List<PreferredChanges>();
			string sql = "SELECT ID, (ID = ?) FROM " + this.TableName +
						 " WHERE PersonID = ? AND NOT EXISTS(SELECT CR.ID FROM " + this.TableName +
						 " as CR WHERE CR.PersonID = ? AND CR.Preferred = 1)";
			using (var cacheSlot = GetSQLiteCommand(sql))
			{
				cacheSlot.Object.Parameters.AddRange(new[] { relationshipIdParam, personIdParam, personIdParam });
				using (var reader = cacheSlot.Object.ExecuteReader())
				{
					while (reader.Read())
					{
						long? id = reader.GetValue(0).ToNInt64();
						if (id.HasValue)
						{
							result.Add(new PreferredChanges()
							{
								Id = id.Value,
								IsPreferred = reader.GetBoolean(1)
							});
						}
					}
				}
			}

			return result;
		}

		private class PreferredChanges
		{
			public long Id { get; set; }
			public bool IsPreferred { get; set; }
		}

		/// <summary>
		/// Builds one row per child relationship and parent side whose nature matches. Person1 is
		/// matched against Nature1 (NatureId 1) and Person2 against Nature2 (NatureId 2). UNION
		/// drops duplicate rows, and ROW_NUMBER then gives each remaining row a synthetic ID.
		/// nature is passed twice because the query has two placeholders.
		/// </summary>
		public Task<ISortedDataProvider> GetRelationshipsWithParentByNature(int nature, bool sortByChildName, bool isAscending = true)
		{
			var sourceTableName =
			"SELECT ROW_NUMBER() OVER() as ID, * FROM (" +
			"SELECT " + TableName + ".ID as RelationID, Relationship.Person1ID as ParentID, ChildPerson.FullNameReversed as ChildFullNameReversed, ParentPerson.FullNameReversed as ParentFullNameReversed, 1 as NatureId FROM " + TableName +
			" JOIN Relationship ON Relationship.ID = " + TableName + ".RelationshipID" +
			" JOIN Person ChildPerson ON " + TableName + ".PersonID = ChildPerson.ID" +
			" JOIN Person ParentPerson ON Relationship.Person1ID = ParentPerson.ID" +
			" WHERE " + TableName + ".Nature1 = ? AND Relationship.Person1ID IS NOT NULL" +
			" UNION " +
			"SELECT " + TableName + ".ID as RelationID, Relationship.Person2ID as ParentID, ChildPerson.FullNameReversed as ChildFullNameReversed, ParentPerson.FullNameReversed as ParentFullNameReversed, 2 as NatureId FROM " + TableName +
			" JOIN Relationship ON Relationship.ID = " + TableName + ".RelationshipID" +
			" JOIN Person ChildPerson ON " + TableName + ".PersonID = ChildPerson.ID" +
			" JOIN Person ParentPerson ON Relationship.Person2ID = ParentPerson.ID" +
			" WHERE " + TableName + ".Nature2 = ? AND Relationship.Person2ID IS NOT NULL " +
			")";

			var sortByColumn = sortByChildName ? "ChildFullNameReversed" : "ParentFullNameReversed";
			// Sorts case-insensitively by the reversed full name of either the child or the
			// parent, using the "localized_caseinsensitive" collation name.
			var sortDescription = new SortDescriptor(sortByColumn, isAscending, SortDescriptorSortOrder.ForceCaseInsensetive, "localized_caseinsensitive");
			var sorter = new List<SortDescriptor> { sortDescription };
			var sortedDataProv = new SQLiteSortedWithSelectionDataProvider(sourceTableName, this, sorter, DatabaseManager.AsyncPurposeDatabaseQueue, new List<IDataObjectProvider> { DatabaseManager.RelationshipProvider, DatabaseManager.PersonProvider }, nature, nature);
			// On a fault, rethrows the first inner exception, so the returned task carries the
			// original error instead of a nested AggregateException.
			return sortedDataProv.Sort().ContinueWith<ISortedDataProvider>(t => 
			{
				if (t.Status == TaskStatus.Faulted)
				{
					throw t.Exception.InnerException;
				}
				return sortedDataProv;
			});
		}
	}
}
