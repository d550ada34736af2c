/*
 * Checks how a tree file is opened: creating and seeding a new file, refusing a missing file or
 * another schema version, needing a file's password, and in-memory or read-only opening. A final
 * test runs once per queue kind. It turns SQL logging on and off around temporary closes of the
 * connection, commits asynchronously, and creates a dynamic filter table.
 */
using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using FTM.Shared.Logging;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class TreeDatabaseTests
{
	[Fact]
	public void NewFileGetsSchemaAndSeedAndReopens()
	{
		using var tree = new TempTree();
		using (IDatabaseManager manager = tree.Open())
		{
			Assert.True(manager.GetFactTypeProvider().ContainsObject(1));
			// A new file is seeded with fact type 1 and a HomePerson setting of "1".
			Assert.True(manager.GetSettingsProvider().TryGetValue("HomePerson", out string home));
			Assert.Equal("1", home);
			Assert.False(manager.IsReadOnly);
		}
		using (IDatabaseManager reopened = tree.Open(createNewIfAbsend: false))
			Assert.True(reopened.GetCategoryProvider().GetCount() > 0);
	}

	[Fact]
	public void MissingFileOrOtherSchemaVersionIsRefused()
	{
		using var tree = new TempTree();
		Assert.Throws<FileNotFoundException>(() => tree.Open("absent.db", createNewIfAbsend: false));
		tree.Open("old.db").Dispose();
		Sql(tree.PathOf("old.db"), "PRAGMA user_version = 20100101");
		// This user_version is not accepted, so opening throws even though creating a new file is
		// allowed.
		Assert.Throws<NotSupportedException>(() => tree.Open("old.db"));
	}

	[Fact]
	public void PasswordProtectedFileNeedsItsPassword()
	{
		using var tree = new TempTree();
		tree.Open("secret.db", "s3cret").Dispose();
		var wrong = Assert.Throws<DataIsNotAvailableException>(() => tree.Open("secret.db", "wrong", false));
		// A wrong password surfaces as DataIsNotAvailableException wrapping SQLite's NotADb error.
		Assert.Equal(SQLiteErrorCode.NotADb, Assert.IsType<SQLiteException>(wrong.InnerException).ResultCode);
		using IDatabaseManager manager = tree.Open("secret.db", "s3cret", false);
		Assert.True(manager.GetFactTypeProvider().ContainsObject(1));
	}

	[Fact]
	public void InMemoryAndReadOnlyFiles()
	{
		using (var memory = new SQLiteDatabaseManager(":memory:", null))
			Assert.True(memory.GetFactTypeProvider().ContainsObject(1));

		using var tree = new TempTree();
		tree.Open().Dispose();
		// TempTree.Dispose sets the attributes back to Normal so the folder can be deleted.
		File.SetAttributes(tree.PathOf("tree.db"), FileAttributes.ReadOnly);
		using IDatabaseManager manager = tree.Open(createNewIfAbsend: false);
		Assert.True(manager.IsReadOnly);
		Assert.True(manager.GetFactTypeProvider().ContainsObject(1));
	}

	sealed class Log : ILogStream
	{
		public readonly List<string> Lines = new();
		/// <summary>
		/// The lock keeps Has from reading Lines while WriteLine adds to it.
		/// </summary>
		public void WriteLine(string line) { lock (Lines) Lines.Add(line); }
		public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
	}

	[Fact]
	public void BothQueueKindsLogAcrossATemporaryCloseAndRunAsyncWork()
	{
		using var tree = new TempTree();
		// The first pass uses the default queue and the second the single-thread queue, each on
		// its own file.
		foreach (bool single in new[] { false, true })
		{
			using var m = new SQLiteDatabaseManager(tree.PathOf($"{single}.db"), null, useSingleThreadQueue: single);
			Person(m, "Ada /Lovelace/");
			var log = new Log();
			m.EnableSQLLog(log);
			m.TemporaryCloseConnection();
			m.OpenTemporaryClosedConnection();
			Sql(m, "SELECT 'after reopen'");
			Assert.True(log.Has("SELECT 'after reopen'"));
			// Logging set or cleared while the connection is closed must take effect once it
			// reopens.
			m.TemporaryCloseConnection();
			m.DisableSQLLog();
			m.OpenTemporaryClosedConnection();
			Sql(m, "SELECT 'not logged'");
			m.TemporaryCloseConnection();
			m.EnableSQLLog(log);
			m.OpenTemporaryClosedConnection();
			Sql(m, "SELECT 'enabled while closed'");
			Assert.True(log.Has("SELECT 'enabled while closed'"));
			Assert.False(log.Has("SELECT 'not logged'"));

			var notes = m.GetNoteProvider();
			var note = notes.GetObject(notes.CreateObjectWithData(D("NoteText", "saved")));
			note["NoteText"] = "async";
			note.Save();
			// Wait blocks until the commit finishes, so the read below sees "async".
			notes.CommitWithCompletionAsync().Wait();
			Assert.Equal("async", Sql(m, "SELECT NoteText FROM Note"));
			m.DatabaseSchemaChanged();
			m.GetDynamicFilterItemProvider().CreateFilterItemList(5);
			// After DatabaseSchemaChanged, CreateFilterItemList(5) is expected to add a table
			// named FilterItemList_5.
			Assert.Equal("1", Sql(m, "SELECT count(*) FROM sqlite_master WHERE name = 'FilterItemList_5'"));
		}
	}
}
