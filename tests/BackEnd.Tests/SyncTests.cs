/*
 * Tests the sync manager's mapping tables, which pair local ids (FtmId) with online ids (AmtId)
 * for persons, facts, relationships, artifacts and weblinks, and its single state record. A fresh
 * tree reports neither sync tables nor sync data; after entries are added, both checks turn true.
 * Further tests cover ids that are not numbers, replacing a mapping by online or local id,
 * journaling of sync table changes, the restore copy of the state record, clearing mappings, and
 * copying the sync tables into another database file.
 */
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.DF.Utils;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class SyncTests
{
	/// <summary>
	/// Captured once, so every record in a run carries the same time.
	/// </summary>
	static readonly DateTime Now = DateTime.UtcNow;

	/// <summary>
	/// Each state gets fresh GUIDs, with all its times set to Now; treeId tells records apart.
	/// </summary>
	static State NewState(long treeId) => new State { FileId = Guid.NewGuid(), FtmId = Guid.NewGuid(), TreeId = treeId, TreeName = "T", ErrorMessage = "", SyncStart = Now, SyncEnd = Now, LastSync = Now, TreeModified = Now };

	[Fact]
	public void MapsPersonFactAndRelationshipToOnlineIdsAndKeepsState()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var sm = m.SyncManager;
		Assert.False(sm.IsDatabaseSyncTablesExist());
		Assert.False(m.GetSyncProvider().IsSyncDataAvailable);

		sm.PersonProvider.AddPerson(1, "AMT-P1", "FS-1", Now, Now);
		sm.FactProvider.AddFact("11", "AMT-F1", 1, Now, Now);
		sm.RelationshipProvider.AddRelationship(new Relationship { FtmID = "7", AmtID = "AMT-R1", PersonID = 1, OtherID = 2, OwnerID = 1, Type = 2, CreatedTime = Now, ModifiedTime = Now });
		// The artifact's local id "12" is later looked up as the number 12.
		sm.ArtifactProvider.AddArtifact("12", "AMT-A", 100, 3, "cap", "2020", "desc", 10, 20, Now, Now);
		sm.StateProvider.AddState(NewState(5));

		Assert.True(sm.IsDatabaseSyncTablesExist());
		Assert.Equal("AMT-P1", sm.PersonProvider.GetPersonAmtId(1));
		Assert.Equal(1, sm.PersonProvider.GetPersonFtmId("AMT-P1"));
		// Item2 returns the third argument given to AddPerson.
		Assert.Equal("FS-1", sm.PersonProvider.GetDataPerson(1).Item2);
		Assert.Equal("AMT-F1", sm.FactProvider.GetFactAmtId("11"));
		// The fact lookup by online id also takes the owner person id.
		Assert.Equal("11", sm.FactProvider.GetFactFtmId("AMT-F1", 1));
		var r = sm.RelationshipProvider.GetRelationshipForAmtID("AMT-R1");
		Assert.Equal(("7", 1L, 2L, 2), (r.FtmID, r.PersonID, r.OtherID, r.Type));
		// The relationship is found through its OtherId, 2.
		Assert.Single(sm.RelationshipProvider.GetRelationshipsByPersonIdOrOtherId(2, 2));
		var state = sm.StateProvider.GetState();
		Assert.Equal(5, state.TreeId);
		state.IsSyncing = true;
		sm.StateProvider.UpdateState(state);
		// UpdateState writes the changed flag back to the stored record.
		Assert.True(sm.StateProvider.GetState().IsSyncing);

		var sync = m.GetSyncProvider();
		Assert.True(sync.IsSyncDataAvailable);
		Assert.Equal("AMT-A", sync.GetArtifactAmtIdByFtmId(12));
		// The mapping moves from id 12 to id 13, so 12 is no longer present.
		Assert.True(sync.ChangeFtmIdInArtifactMap(12, 13));
		Assert.False(sync.IsMediaPresentInArtifactMap(12));
		Assert.Equal("AMT-A", sync.GetArtifactAmtIdByFtmId(13));
	}

	[Fact]
	public void IdsThatAreNotNumbersAndReplacedMappings()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var sm = m.SyncManager;
		var journal = m.GetJournalProvider();
		// Journaling from version "v1" lets later changes to the sync tables be read back through
		// ChangesItemsFromVersion.
		journal.StartJournaling(Guid.NewGuid(), "v1");
		sm.PersonProvider.AddPerson(1, "AMT-P1", null, Now, Now);
		Assert.Equal("AMT-P1", sm.PersonProvider.GetItemAmtId("1"));
		// An id that is not a number gives null rather than throwing.
		Assert.Null(sm.PersonProvider.GetItemAmtId("abc"));
		Assert.Null(sm.PersonProvider.GetItemFtmId("unknown"));
		// A null third argument to AddPerson reads back as null.
		Assert.Null(sm.PersonProvider.GetDataPerson(1).Item2);

		sm.FactProvider.AddFact("11", "AMT-F1", 1, Now, Now);
		// The row is found by its online id; its local id changes from 11 to 99 and its owner from
		// 1 to 2.
		Assert.True(sm.FactProvider.UpdateFactWithBadFtmId("99", "AMT-F1", 2, Now, Now));
		Assert.Equal("AMT-F1", sm.FactProvider.GetFactAmtId("99"));
		Assert.Null(sm.FactProvider.GetFactAmtId("11"));
		var update = journal.ChangesItemsFromVersion("v1", true).Single(r => r.TableName == "Sync_Fact" && r.OperationType == OperationType.Update);
		// The journaled update carries the new owner.
		Assert.Equal(2L, update.ValuesData["OwnerId"]);
		// The '_' after the fact id is matched as itself, not as any character.
		sm.FactProvider.AddFact("12_1", "AMT-F2", 1, Now, Now);
		sm.FactProvider.AddFact("123_1", "AMT-F3", 1, Now, Now);
		sm.FactProvider.AddFact("120", "AMT-F4", 1, Now, Now);
		// Only "12_1" matches id 12; "123_1" and "120" do not.
		Assert.Equal(new[] { "AMT-F2" }, sm.FactProvider.GetFactAmtIdByFtmFactId(12));

		Sql(m, "INSERT INTO Sync_Weblink (FtmId, AmtId, OwnerId) VALUES ('5', 'AMT-W1', 3)");
		// The row was inserted with raw SQL, yet deleting by owner still records a journaled
		// delete.
		sm.WeblinkProvider.DeleteItemsByOwner(3);
		Assert.Contains(journal.ChangesItemsFromVersion("v1", true), r => r.TableName == "Sync_Weblink" && r.OperationType == OperationType.Delete);

		sm.RelationshipProvider.AddRelationship(new Relationship { FtmID = "7", AmtID = "AMT-R1", PersonID = 1, OtherID = 2, OwnerID = 1, Type = 2, CreatedTime = Now, ModifiedTime = Now });
		// The row with local id 7 gets AMT-R2, and AMT-R1 no longer finds it.
		Assert.True(sm.RelationshipProvider.UpdateRelationshipWithBadAmtId("AMT-R2", "7"));
		Assert.Equal("AMT-R2", sm.RelationshipProvider.GetRelationshipForFtmID("7").AmtID);
		Assert.Null(sm.RelationshipProvider.GetRelationshipForAmtID("AMT-R1"));
		// Repeating the same replacement returns false.
		Assert.False(sm.RelationshipProvider.UpdateRelationshipWithBadAmtId("AMT-R2", "7"));
		// A relationship without its online id yet is read back.
		sm.RelationshipProvider.AddRelationship(new Relationship { FtmID = "8", PersonID = 3, OtherID = 4, OwnerID = 3, CreatedTime = Now, ModifiedTime = Now });
		Assert.Null(sm.RelationshipProvider.GetRelationshipForFtmID("8").AmtID);
	}

	[Fact]
	public void RestoreEntryAndLinkedTree()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		var st = m.SyncManager.StateProvider;
		// Runs IsSyncTablesCanBeSkipped synchronously on the database queue and ignores its two
		// out values.
		bool Skipped() { bool r = false; m.DatabaseQueue.ExecuteSync(c => r = m.SyncManager.IsSyncTablesCanBeSkipped(c, out _, out _)); return r; }
		var state = NewState(5);
		st.AddState(state);
		// The stored record now has a null tree name and a null error message.
		state.TreeName = state.ErrorMessage = null;
		st.UpdateState(state);
		Assert.False(Skipped());

		var restored = Guid.NewGuid();
		// The main record becomes a restore copy with the new FtmId, so no main record exists
		// afterwards.
		Assert.True(st.UpdateForSyncFilesRestore(restored));
		Assert.False(st.Exists());
		var copy = st.GetState(true);
		// The copy keeps the null name and message.
		Assert.Equal((restored, null, null), (copy.FtmId, copy.TreeName, copy.ErrorMessage));
		// The restore copy is not served as the main record.
		Assert.Null(st.GetState());
		// Removing the restore entry leaves no state record of either kind.
		Assert.True(st.RemoveRestoreStateEntry());
		Assert.Null(st.GetState(true));

		st.AddState(NewState(6));
		m.SyncManager.PersonProvider.AddPerson(1, "AMT-P1", null, Now, Now);
		// ClearMappings empties the person mappings added just before.
		st.ClearMappings();
		Assert.Empty(m.SyncManager.PersonProvider.GetAllPersons());
		// Once the mappings are cleared and a state record for tree 6 exists, the sync tables
		// count as skippable.
		Assert.True(Skipped());
	}

	[Fact]
	public void CopySyncDbToCopiesTheSyncTables()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		m.SyncManager.PersonProvider.AddPerson(1, "AMT-P1", null, Now, Now);
		m.SyncManager.StateProvider.AddState(NewState(5));
		((ISyncDbLogHelper)m).CopySyncDbTo(tree.PathOf("sync.db"));

		// The copy holds both the person mapping and the state row.
		Assert.Equal("1", Sql(tree.PathOf("sync.db"), "SELECT COUNT(*) FROM Sync_Person WHERE FtmId = 1 AND AmtId = 'AMT-P1'"));
		Assert.Equal("5", Sql(tree.PathOf("sync.db"), "SELECT TreeId FROM Sync_State"));
	}
}
