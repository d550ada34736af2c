/*
 * Checks transactions, WAL journal mode, savepoints and foreign key checks on commit against a
 * real tree database file. Each test makes its own TempTree folder and writes through the TreeData
 * helpers. Several tests reopen the file, or read it over a separate connection, to see what
 * actually reached the disk.
 */
using System.Data.SQLite;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class TransactionTests
{
	[Fact]
	public void CommitKeepsEditsAndRollbackOrDisposeDropsThem()
	{
		using var tree = new TempTree();
		using (var m = tree.Open())
		{
			using (var t = m.BeginTransaction())
			{
				Person(m, "Ada /Lovelace/");
				m.GetNoteProvider().CreateObjectWithData(D("NoteText", "pending"));
				t.Commit();
			}
			using (var t = m.BeginTransaction()) { Person(m, "Bob /Smith/"); t.Rollback(); }
			// This transaction is disposed without Commit or Rollback; the assertion below expects
			// its person to be gone like the rolled-back one.
			using (m.BeginTransaction()) Person(m, "Cy /Young/");
		}
		// A fresh manager on the same file shows only committed work was written, not what the
		// first connection still held.
		using var reopened = tree.Open(createNewIfAbsend: false);
		// The name is stored as "Ada /Lovelace/", but FullName is expected without the slashes.
		Assert.Equal("Ada Lovelace", Sql(reopened, "SELECT group_concat(FullName) FROM Person"));
		Assert.Equal("pending", Sql(reopened, "SELECT group_concat(NoteText) FROM Note"));
	}

	[Fact]
	public void WalModeIsSwitchedOnAndBackOff()
	{
		using var tree = new TempTree();
		using (var m = tree.Open())
		{
			using (m.EnableWalMode())
				Assert.Equal("wal", Sql(m, "PRAGMA journal_mode"));
			// Disposing the handle from EnableWalMode must restore the earlier "memory" journal
			// mode.
			Assert.Equal("memory", Sql(m, "PRAGMA journal_mode"));
		}
		using var memory = new SQLiteDatabaseManager(":memory:", null);
		// On an in-memory database the WAL request leaves the journal mode at "memory".
		memory.EnableWalMode().Dispose();
		Assert.Equal("memory", Sql(memory, "PRAGMA journal_mode"));
	}

	[Fact]
	public void SavePointCommitsOrRollsBackOnlyItsPart()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		using (var t = m.BeginTransaction())
		{
			m.DatabaseQueue.ExecuteSync(c =>
			{
				void Insert(string text) => new SQLiteCommand($"INSERT INTO Note(NoteText) VALUES('{text}')", c).ExecuteNonQuery();
				Insert("outer");
				using (var kept = c.CreateSavePoint())
				{
					Insert("kept");
					// An inner savepoint disposed without Commit is undone even though its
					// enclosing savepoint is committed afterwards.
					using (c.CreateSavePoint()) Insert("inner dropped");
					kept.Commit();
				}
				using (c.CreateSavePoint()) Insert("dropped");
			});
			t.Commit();
		}
		Assert.Equal("outer,kept", Sql(m, "SELECT group_concat(NoteText) FROM Note"));
		// Outside a transaction a dropped savepoint is closed as well, so later writes reach the file.
		m.DatabaseQueue.ExecuteSync(c => { using (c.CreateSavePoint()) new SQLiteCommand("INSERT INTO Note(NoteText) VALUES('dropped')", c).ExecuteNonQuery(); });
		m.GetNoteProvider().CreateObjectWithData(D("NoteText", "after"));
		m.GetNoteProvider().Commit();
		// A separate connection on the file sees "after" but not the second "dropped", so the
		// savepoint was closed and the later commit was written.
		Assert.Equal("outer,kept,after", Sql(tree.PathOf("tree.db"), "SELECT group_concat(NoteText) FROM Note"));
		// A new transaction must still begin and commit after the savepoint work.
		m.BeginTransaction().Commit();
	}

	[Fact]
	public void ForeignKeyCheckRefusesCommitWithBrokenLink()
	{
		using var tree = new TempTree();
		using (var m = tree.Open())
		{
			long ada = Person(m, "Ada /Lovelace/");
			var rels = m.GetRelationshipProvider();
			using (var t = m.BeginTransaction())
			{
				((ICheckedTransaction)t).EnableCheckForeignKeysBeforeCommit(true, (int)TableIndexes.Relationship);
				// No person 999 exists, so the check of the Relationship table makes Commit throw.
				rels.CreateObjectWithData(D("Person1ID", 999L));
				var e = Assert.Throws<DataIsNotAvailableException>(t.Commit);
				Assert.Equal("Foreign key check failed.", e.Message);
				Assert.False(e.IsDiskFullError());
			}
			// The failed commit leaves no relationship behind.
			Assert.Equal("0", Sql(m, "SELECT count(*) FROM Relationship"));
			using (var t = m.BeginTransaction())
			{
				((ICheckedTransaction)t).EnableCheckForeignKeysBeforeCommit(true, null);
				rels.CreateObjectWithData(D("Person1ID", ada));
				t.Commit();
			}
			Assert.Equal("1", Sql(m, "SELECT count(*) FROM Relationship"));
		}
		// A link left broken with enforcement off is found by the check of its own table only.
		using var loose = new SQLiteDatabaseManager(tree.PathOf("tree.db"), null, false, foreignkeys: false);
		Sql(loose, "INSERT INTO Relationship(Person1ID) VALUES(999)");
		Assert.Throws<DataIsNotAvailableException>(() => loose.ThrowIfForeignKeyConstraintFailed(TableIndexes.Relationship));
		Assert.Throws<DataIsNotAvailableException>(() => loose.ThrowIfForeignKeyConstraintFailed(null));
		// The broken link sits in Relationship, so checking only the Fact table passes.
		loose.ThrowIfForeignKeyConstraintFailed(TableIndexes.Fact);
	}
}
