/*
 * Tests the SimpleDB layer and the SQLite-backed dictionary. Databases are registered by id in the
 * Temp folder under the app settings root. The factory hands out one shared object per id until
 * that object is disposed. CheckTableDescription creates a missing table or adds the columns a
 * table lacks. Each database test runs inside WithDatabase, which disposes the object and deletes
 * the file in a finally block, so cleanup happens even when an assertion fails.
 */
using System.Data;
using FTM.Data.DF.SQLiteSimpleDB;
using FTM.Data.DF.Utils;

namespace BackEnd.Tests;

public class SimpleDatabaseTests
{
	/// <summary>
	/// Column descriptions shared by the tests: a text primary key, a plain text column and an
	/// integer column.
	/// </summary>
	static readonly SimpleDB.ColumnDesc Xref = new("xref", "TEXT PRIMARY KEY"), Gedcom = new("gedcom", "TEXT"), Flags = new("flags", "INTEGER");

	/// <summary>
	/// Joins each row's fields with single spaces, so the row ('I1', 'g1') becomes "I1 g1". The
	/// response is disposed once the list is built.
	/// </summary>
	static List<string> Rows(SimpleDB db, string sql)
	{
		using var response = db.QueryResponse(sql);
		return response.Select(r => string.Join(" ", Enumerable.Range(0, r.FieldCount).Select(i => r[i]))).ToList();
	}

	/// <summary>Registers a fresh database id in the Temp location; the file is removed at the end.</summary>
	static void WithDatabase(Action<string, string> test)
	{
		// A new GUID per call gives each test its own id and its own file name.
		string id = "tests_" + Guid.NewGuid().ToString("N");
		// This must be the place where the Temp location stores the file; the first test checks
		// that the file exists there.
		string path = Path.Combine(FTM.Shared.Utils.GetAppUserSettingsRootPath(), "Temp", id + ".db");
		Assert.True(SimpleDBFactory.RegisterDatabase(id, id + ".db", SimpleDB.Location.Temp, "pw"));
		// The database object is disposed before its file is deleted.
		try { test(id, path); }
		finally { SimpleDBFactory.DisposeDatabaseObject(id); File.Delete(path); }
	}

	[Fact]
	public void RegisteredDatabaseWritesReadsAndReopens() => WithDatabase((id, path) =>
	{
		var db = SimpleDBFactory.DatabaseWithId(id);
		// While the id stays registered and undisposed, the factory returns the same object every
		// time.
		Assert.Same(db, SimpleDBFactory.DatabaseWithId(id));
		// The table does not exist yet, so this creates _persons with both columns.
		db.CheckTableDescription("_persons", new[] { Xref, Gedcom });
		db.Query("INSERT INTO _persons VALUES('I1', 'g1')");
		Assert.Equal(new[] { "I1 g1" }, Rows(db, "SELECT * FROM _persons"));
		Assert.True(File.Exists(path));

		SimpleDBFactory.DisposeDatabaseObject(id);
		var reopened = SimpleDBFactory.DatabaseWithId(id);
		// After disposal the factory builds a new object, and the row is read back from the file.
		Assert.NotSame(db, reopened);
		Assert.Equal(new[] { "I1 g1" }, Rows(reopened, "SELECT * FROM _persons"));
	});

	[Fact]
	public void RegistrationAndTableDescriptionRules() => WithDatabase((id, path) =>
	{
		// Registering an id a second time returns false, even with a different file name.
		Assert.False(SimpleDBFactory.RegisterDatabase(id, "other.db", SimpleDB.Location.Temp, null));
		// An id that was never registered gives null, not an exception.
		Assert.Null(SimpleDBFactory.DatabaseWithId("never registered " + id));
		var db = SimpleDBFactory.DatabaseWithId(id);
		db.CheckTableDescription("_persons", new[] { Xref, Gedcom });
		db.Query("INSERT INTO _persons VALUES('I1', 'g1')");
		// Only the missing flags column is added; gedcom and the existing row stay, as "I1 g1 3"
		// shows.
		db.CheckTableDescription("_persons", new[] { Xref, Flags });
		db.Query("UPDATE _persons SET flags = 3");
		Assert.Equal(new[] { "I1 g1 3" }, Rows(db, "SELECT xref, gedcom, flags FROM _persons"));
		// An underscore in the name is no wildcard: p_s is not taken for pxs.
		db.CheckTableDescription("p_s", new[] { Xref });
		db.CheckTableDescription("pxs", new[] { Xref, Gedcom });
		// If the lookup for p_s matched pxs, gedcom would count as present and would not be added
		// to p_s. The two-value insert below would then fail.
		db.CheckTableDescription("p_s", new[] { Xref, Gedcom });
		db.Query("INSERT INTO p_s VALUES('I2', 'g2')");
		Assert.Equal(new[] { "I2 g2" }, Rows(db, "SELECT xref, gedcom FROM p_s"));
		// A table whose stored name has no quotes gets its missing columns too.
		db.Query("CREATE TABLE plain(xref TEXT)");
		db.CheckTableDescription("plain", new[] { Xref, Gedcom });
		// This two-value insert only works because gedcom was added to plain.
		db.Query("INSERT INTO plain VALUES('I3', 'g3')");
	});

	[Fact]
	public void DictionaryStoresReadsEnumeratesAndRemoves()
	{
		using (var dict = new SQLiteDictionary<object>())
		{
			dict["a"] = new List<int> { 1, 2 };
			dict.Add("b", "text");
			// Assigning to an existing key replaces its value, and the count stays at 2.
			dict["b"] = 7L;
			Assert.Equal(2, dict.Count);
			Assert.Equal(new List<int> { 1, 2 }, dict["a"]);
			Assert.Equal(7L, dict["b"]);
			Assert.Equal(new[] { "a", "b" }, dict.Keys.Order());
			Assert.Equal(new[] { "a", "b" }, dict.Select(kv => kv.Key).Order());
			// Two nested enumerations of the same dictionary work together: two keys yield four
			// pairs.
			Assert.Equal(new[] { "aa", "ab", "ba", "bb" }, dict.SelectMany(x => dict.Select(y => x.Key + y.Key)).Order());
			Assert.True(dict.Remove("a"));
			// A second Remove of the same key returns false.
			Assert.False(dict.Remove("a"));
			Assert.False(dict.TryGetValue("a", out _));
			Assert.Throws<KeyNotFoundException>(() => dict["a"]);
			// Only the value of the key that remains is left.
			Assert.Equal(new object[] { 7L }, dict.Values);
		}
		// A throwaway store: its file goes with it.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dic");
		using (var dict = new SQLiteDictionary<string>(path, null))
		{
			dict["k"] = "v";
			Assert.True(File.Exists(path));
			// A second dictionary on the same file keeps it while its table remains.
			new SQLiteDictionary<string>(path, null).Dispose();
			Assert.True(File.Exists(path));
		}
		// Once the last dictionary on the file is disposed, the file is gone.
		Assert.False(File.Exists(path));
	}
}
