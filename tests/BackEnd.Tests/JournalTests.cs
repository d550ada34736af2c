/*
 * Tests the change journal, which records inserted, updated and deleted rows under named versions.
 * It can be read from a version as raw rows or as typed JournalRecord items, can close one version
 * while opening the next, and can be finished. Other tests cover replaying one tree's changes into
 * another, collapsing repeated operations on a row, settings the journal skips, and the cloud and
 * tree-vault providers sharing one journal. They also cover JournalAnalyzer repairing or dropping
 * damaged journal tables, and the JSON forms used for row values and dates.
 */
using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider.Journal;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Data.DF.Utils;
using FTM.Data.DF.Utils.DbAnalyzer;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class JournalTests
{
	/// <summary>
	/// Keeps only Person records as (operation, id) pairs, so that rows the helpers write to other
	/// tables do not affect the assertions.
	/// </summary>
	static List<(OperationType, long)> PersonRows(IEnumerable<JournalRecord> records) =>
		records.Where(r => r.TableName == "Person").Select(r => (r.OperationType, r.Id)).ToList();

	[Fact]
	public void JournalListsInsertedUpdatedAndDeletedRowsSinceAVersion()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		long edited = Person(m), gone = Person(m);
		var journal = m.GetJournalProvider();
		// On a tree with no earlier journal, StartJournaling returns the text of the empty Guid.
		Assert.Equal(Guid.Empty.ToString(), journal.StartJournaling(Guid.NewGuid(), "v1"));
		Assert.True(journal.IsJournaling);
		// Rows created before journaling started are not counted as changes.
		Assert.False(journal.HasChangesFromVersion("v1", true));

		long added = Person(m);
		Edit(people, edited, "Private", 1L);
		Delete(people, gone);

		// Passing true includes the changes recorded in v1 itself. The one-argument form counts
		// only later versions, and there are none yet.
		Assert.True(journal.HasChangesFromVersion("v1", true));
		Assert.False(journal.HasChangesFromVersion("v1"));
		var raw = journal.ChangesFromVersion("v1", true).Where(r => (string)r["TableName"] == "Person").ToList();
		// Raw rows keep the order in which the operations happened, and each row carries
		// TableName, Type and OID.
		Assert.Equal(new object[] { OperationType.Insert, OperationType.Update, OperationType.Delete }, raw.Select(r => r["Type"]));
		Assert.Equal(new object[] { added, edited, gone }, raw.Select(r => r["OID"]));
		var items = journal.ChangesItemsFromVersion("v1", true);
		Assert.Equal(new[] { (OperationType.Insert, added), (OperationType.Update, edited), (OperationType.Delete, gone) }, PersonRows(items));
		// ValuesData holds the whole row for an insert, only ID plus the changed columns for an
		// update, and nothing for a delete. PersonGUID comes back as a Guid, not as text.
		var values = items.Where(r => r.TableName == "Person").Select(r => r.ValuesData).ToList();
		Assert.Equal(added, values[0]["ID"]);
		Assert.IsType<Guid>(values[0]["PersonGUID"]);
		Assert.Equal(D("ID", edited, "Private", 1L), values[1]);
		Assert.Empty(values[2]);

		// This closes v1 and opens v2 in one call. The returned changes equal those read above,
		// and InternalVersion becomes 2 for the second version.
		var (start, stop, changes) = journal.ChangesItemsFromVersionAndStartNew("v1", true, "v2");
		Assert.Equal(("v1", "v2", items.Count), (start, stop, changes.Count));
		Assert.Equal(("v2", 2L), (journal.CurrentJournalVersion, journal.InternalVersion));
		Assert.Equal(new[] { "v1", "v2" }, journal.Versions);
		Edit(people, added, "Sex", 1L);
		// Reading from v1 without including v1 skips the insert of this row made in v1, so only
		// the update stamped v2 remains.
		var later = journal.ChangesItemsFromVersion("v1").Single(r => r.TableName == "Person");
		Assert.Equal(("v2", OperationType.Update, added), (later.Version, later.OperationType, later.Id));
		// Nothing after v2: the version stays open and nothing is read.
		Assert.Equal(("v2", "v2", null), journal.ChangesItemsFromVersionAndStartNew("v2", false, "v3"));

		// Finishing removes the journal, after which Versions is null, not an empty list.
		journal.FinishJournaling();
		Assert.False(journal.IsJournalExist());
		Assert.Null(journal.Versions);
	}

	[Fact]
	public void TreeVaultJournalAppliesMergedChangesToAnotherTree()
	{
		using var tree = new TempTree();
		using IDatabaseManager a = tree.Open("a.db"), b = tree.Open("b.db");
		ITreeVaultJournalProvider ja = a.GetTreeVaultJournalProvider(), jb = b.GetTreeVaultJournalProvider();
		ja.StartJournaling(Guid.NewGuid(), "a1");
		// Each side journals under its own version name, and ApplyMergedChanges on b must be given
		// b's name.
		jb.StartJournaling(Guid.NewGuid(), "b1");
		Assert.True(ja.IsJournaling);
		long ada = Person(a, "Ada /Lovelace/");
		Assert.True(ja.HasChangesFromVersion("a1", true));
		var (_, stop, changes) = ja.ChangesItemsFromVersionAndStartNew("a1", true, "a2");
		Assert.Equal("a2", stop);

		// A version name that b's journal does not hold is rejected with ArgumentException.
		Assert.Throws<ArgumentException>(() => jb.ApplyMergedChanges(changes, "unknown"));
		jb.ApplyMergedChanges(changes, "b1");
		var person = b.GetPersonProvider().GetObject(ada);
		// The person arrives in b under the same id and PersonGUID, and FullName drops the slashes
		// from the name.
		Assert.Equal((a.GetPersonProvider().GetObject(ada)["PersonGUID"], "Ada Lovelace"), (person["PersonGUID"], (string)person["FullName"]));
		Assert.Equal(1, b.GetFactProvider().GetCount());
		// Changes applied to b are recorded in b's own journal too, here as a Fact insert.
		Assert.Contains(jb.ChangesItemsFromVersion("b1", true), r => r.TableName == "Fact" && r.OperationType == OperationType.Insert);

		ja.FinishJournaling();
		Assert.False(ja.IsJournalExist());
	}

	[Fact]
	public void RowOperationsWithinOneVersionCollapse()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		long kept = Person(m);
		var journal = m.GetJournalProvider();
		journal.StartJournaling(Guid.NewGuid(), "v1");

		long temporary = Person(m);
		Delete(people, temporary);
		Edit(people, kept, "Private", 1L);
		Edit(people, kept, "Sex", 1L);
		long added = Person(m);
		Edit(people, added, "Sex", 1L);
		long spansVersions = Person(m);
		// Starting v2 before the delete puts the insert and the delete of spansVersions in
		// different versions.
		journal.StartNewJournalVersion("v2");
		Delete(people, spansVersions);

		var raw = journal.ChangesFromVersion("v1", true).Where(r => (string)r["TableName"] == "Person")
			.Select(r => ((OperationType)r["Type"], (long)r["OID"])).ToList();
		// Inserted and deleted in v1: no rows. Two updates: one merged row. Insert then update: two rows.
		Assert.Equal(new[] { (OperationType.Update, kept), (OperationType.Insert, added), (OperationType.Update, added),
			(OperationType.Insert, spansVersions), (OperationType.Delete, spansVersions) }, raw);
		var items = journal.ChangesItemsFromVersion("v1", true);
		// The typed records also drop a row inserted in one version and deleted in a later one.
		Assert.Equal(new[] { (OperationType.Update, kept), (OperationType.Insert, added), (OperationType.Update, added) }, PersonRows(items));
		// The single merged update holds ID together with the values of both edits.
		Assert.Equal(D("ID", kept, "Sex", 1L, "Private", 1L), items.First(r => r.TableName == "Person").ValuesData);
	}

	[Fact]
	public void SettingsTheJournalIgnoresAreNotRecorded()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var journal = m.GetJournalProvider();
		journal.StartJournaling(Guid.NewGuid(), "v1");
		var settings = m.GetSettingsProvider();
		// LastMachine is written twice and MyKey once, yet only MyKey reaches the journal, so
		// LastMachine is among the names the journal skips.
		settings.SetValue("LastMachine", "box");
		settings.SetValue("MyKey", "1");
		settings.SetValue("LastMachine", "other box");

		var rows = journal.ChangesItemsFromVersion("v1", true).Where(r => r.TableName == "Setting").ToList();
		Assert.Equal("MyKey", (string)Assert.Single(rows).ValuesData["Name"]);
	}

	[Fact]
	public void BothSidesShareOneJournalThroughRestoreReconnectAndRenames()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		// Both providers come from one manager, and this test shows they act on one journal.
		var cloud = m.GetJournalProvider();
		var vault = m.GetTreeVaultJournalProvider();
		Guid g1 = Guid.NewGuid(), g2 = Guid.NewGuid();
		cloud.StartJournaling(Guid.NewGuid(), "v1");
		// The tree-vault side starts after the cloud side, with its own sync id g1 and version v2.
		vault.StartJournaling(g1, "v2");
		vault.PendingJobId = "job-1";
		Assert.Equal(g1, vault.SyncId);
		// The restore rewrites the Versions row: the new sync id and no pending job are read back.
		Assert.True(vault.RestoreJournaling(g2, "", "fork"));
		Assert.Equal((g2, (string)null), (vault.SyncId, vault.PendingJobId));
		// Finishing the tree-vault side keeps the journal the cloud side still uses.
		vault.FinishJournaling();
		Assert.True(cloud.IsJournaling);

		// A reconnect keeps the tracking of the Deleted table.
		long person = Person(m);
		m.TemporaryCloseConnection();
		m.OpenTemporaryClosedConnection();
		Delete(m.GetPersonProvider(), person);
		// Deleting a person adds a row to the Deleted table, and the journal lists that row as an
		// insert.
		Assert.Contains(cloud.ChangesItemsFromVersion("v1", true), r => r.TableName == "Deleted" && r.OperationType == OperationType.Insert);

		// Setting 10 does not count as setting 1, and every row of setting 1 is looked at.
		var settings = m.GetSettingsProvider();
		settings.SetValue("Other", "other.ftm");
		Assert.Equal(10, settings.GetObjectIDByFilter("Name = ?", "Other"));
		settings.SetValue("ProjectID", "renamed.ftm");
		var journal = (ISQLiteJournalProvider)cloud;
		// The cast reaches the SQLite-specific rename lookup. It finds renamed.ftm under setting 1
		// but not other.ftm, which was written under setting 10.
		Assert.True(journal.DoesJournalContainRenameFile("renamed.ftm", 1, "v1", true));
		Assert.False(journal.DoesJournalContainRenameFile("other.ftm", 1, "v1", true));
	}

	[Fact]
	public void JournalAnalyzerRepairsBrokenRowsOrDropsAnUnusableJournal()
	{
		using var tree = new TempTree();
		// The tree-vault journal gets two versions with one new person in each. The first listing
		// shows two journal rows per version.
		using (IDatabaseManager m = tree.Open())
		{
			var journal = m.GetTreeVaultJournalProvider();
			journal.StartJournaling(Guid.NewGuid(), "v1");
			Person(m);
			journal.StartNewJournalVersion("v2");
			Person(m);
		}
		// A second tree that is journaled only from the cloud side, checked at the end.
		using (IDatabaseManager m = tree.Open("cloud.db"))
			m.GetJournalProvider().StartJournaling(Guid.NewGuid(), "c1");

		// A plain SQLite connection lets the test damage the Journal table directly, without the
		// providers.
		using var conn = new SQLiteConnection("Data Source=" + tree.PathOf("tree.db"));
		conn.Open();
		// Joins Version and InternalVersion with a colon in rowid order. In SQLite, NULL joined
		// with || gives NULL, so a broken row is listed as null.
		List<string> Rows(SQLiteConnection c)
		{
			using var cmd = new SQLiteCommand("SELECT Version || ':' || InternalVersion FROM Journal ORDER BY rowid", c);
			using var reader = cmd.ExecuteReader();
			var list = new List<string>();
			while (reader.Read()) list.Add(reader.IsDBNull(0) ? null : reader.GetString(0));
			return list;
		}
		void Run(SQLiteConnection c, string sql) { using var cmd = new SQLiteCommand(sql, c); cmd.ExecuteNonQuery(); }

		// A broken row takes the version of the good row before it.
		Assert.Equal(new[] { "v1:1", "v1:1", "v2:2", "v2:2" }, Rows(conn));
		// Blanks both version columns of the third row, which is the first row of v2.
		Run(conn, "UPDATE Journal SET Version = NULL, InternalVersion = NULL WHERE rowid = 3");
		JournalAnalyzer.ValidateAndFixJournal(conn);
		// Row 3 is filled from row 2, so it becomes v1:1 even though it was written under v2.
		Assert.Equal(new[] { "v1:1", "v1:1", "v1:1", "v2:2" }, Rows(conn));
		// With no good row at all the journal is dropped.
		Run(conn, "UPDATE Journal SET Version = ''");
		JournalAnalyzer.ValidateAndFixJournal(conn);
		Assert.False(conn.IsTableExist("Journal", false) || conn.IsTableExist("Versions", false));

		// A journal started for the cloud has no tree-vault sync id and is dropped.
		using var cloud = new SQLiteConnection("Data Source=" + tree.PathOf("cloud.db"));
		cloud.Open();
		JournalAnalyzer.ValidateAndFixJournal(cloud);
		Assert.False(cloud.IsTableExist("Journal", false));
	}

	[Fact]
	public void DictionarySerializerWritesRowValuesAsJsonAndReadsThemBack()
	{
		// The row mixes a long, a Guid, a UTC DateTime, a string with quotes, an apostrophe, a
		// slash and a newline, a bool and a null, to cover escaping and typed round trips.
		var row = D("ID", 3L, "PersonGUID", Guid.NewGuid(), "CreateDate", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc),
			"GivenName", "O'Neil \"Jr\" a/b\n", "Private", true, "Title", null);
		string json = DataObjectDictionarySerializer.SerializeDictionary("Person", row);
		// Numbers are written bare, and Guids as strings with a base64: prefix.
		Assert.StartsWith("{\"ID\":3,\"PersonGUID\":\"base64:", json);
		// Reading the JSON back with the same table name restores equal values of the same types.
		Assert.Equal(row, DataObjectDictionarySerializer.DeserializeDictionary("Person", json));
		// An empty row gives an empty JSON object.
		Assert.Equal("{}", DataObjectDictionarySerializer.SerializeDictionary("Person", D()));
	}
}

/// <summary>
/// An empty marker class whose name links this definition to the Collection attribute below.
/// </summary>
[CollectionDefinition(nameof(LocalTimeZone), DisableParallelization = true)]
public class LocalTimeZone { }

/// <summary>Runs alone, as it sets the process's time zone.</summary>
[Collection(nameof(LocalTimeZone))]
public class DateTimeConverterTests
{
	[Fact]
	public void LocalTimesAreWrittenAsTheirUtcInstant()
	{
		// Keeps the old TZ value, even if it was unset, so the finally block can put it back.
		string zone = Environment.GetEnvironmentVariable("TZ");
		try
		{
			Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
			// The local zone is cached by TimeZoneInfo, so the cache must be cleared before the
			// new TZ takes effect.
			TimeZoneInfo.ClearCachedData();
			var converter = new DateTimeConverter();
			// At 01:00 in Berlin on 1 January 2000 the offset is +1 hour, so the UTC instant is
			// midnight. That is 946684800 seconds after the Unix epoch, and the converter writes
			// the instant in seconds.
			Assert.Equal("946684800", Newtonsoft.Json.JsonConvert.SerializeObject(new DateTime(2000, 1, 1, 1, 0, 0, DateTimeKind.Local), converter));
			// UTC midnight gives the same number, so a local input and a UTC input for one instant
			// are written alike.
			Assert.Equal("946684800", Newtonsoft.Json.JsonConvert.SerializeObject(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc), converter));
		}
		finally
		{
			Environment.SetEnvironmentVariable("TZ", zone);
			// Clears the cache again so later code reads the restored zone.
			TimeZoneInfo.ClearCachedData();
		}
	}
}
