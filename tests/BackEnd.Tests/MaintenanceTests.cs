/*
 * Tests the manager's whole-database maintenance calls. CleanDatabase empties a tree of user rows
 * but keeps built-in rows, IndexTables restores dropped indexes, and CompactDatabase purges rows
 * marked deleted together with the rows that point at them.
 */
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class MaintenanceTests
{
	[Fact]
	public void CleanDatabaseLeavesEmptyTreeWithBuiltInRows()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = Person(m, "Ada /Lovelace/");
		m.GetNoteProvider().CreateObjectWithData(D("LinkID", ada, "LinkTableID", 5L, "NoteText", "n"));
		long hobby = m.GetFactTypeProvider().CreateObjectWithData(D("Name", "Hobby"));
		m.GetPlaceProvider().CreateObjectWithData(D("Name", "Lyon"));
		m.Commit();
		// Saves the ids of the built-in fact types, taken as those up to 999, before the clean.
		// The user type Hobby gets an id of 1000 or more and must be gone afterwards.
		string builtInTypes = Sql(m, "SELECT group_concat(ID) FROM FactType WHERE ID <= 999");
		// One tag is deleted here, yet the tag count after the clean is expected to be 11.
		Sql(m, "DELETE FROM Tag WHERE ID = 2");

		m.CleanDatabase();

		Assert.Equal("0", Sql(m, "SELECT (SELECT count(*) FROM Person) + (SELECT count(*) FROM Fact) + (SELECT count(*) FROM Note)"));
		Assert.Equal(builtInTypes, Sql(m, "SELECT group_concat(ID) FROM FactType"));
		Assert.True(hobby >= 1000);
		Assert.Equal("11", Sql(m, "SELECT count(*) FROM Tag"));
		// Nothing removed by the clean is left marked as deleted.
		Assert.Equal("0", Sql(m, "SELECT (SELECT count(*) FROM Deleted) + (SELECT count(*) FROM Deleted_Detail)"));
		// The tree stays usable after the clean: a new person can be added and gets FullName from
		// the name.
		Assert.Equal("Bob Smith", m.GetPersonProvider().GetObject(Person(m, "Bob /Smith/"))["FullName"]);
	}

	[Fact]
	public void IndexTablesRecreatesDroppedIndexes()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		const string count = "SELECT count(*) FROM sqlite_master WHERE type = 'index'";
		string indexes = Sql(m, count);
		// Dropping one index and calling IndexTables must bring the total back to the starting
		// count and restore that index by name.
		Sql(m, "DROP INDEX IX_Person_FamilyName");
		m.IndexTables();
		Assert.Equal(indexes, Sql(m, count));
		Assert.Equal("1", Sql(m, "SELECT count(*) FROM sqlite_master WHERE name = 'IX_Person_FamilyName'"));
	}

	[Fact]
	public void CompactingRemovesSoftDeletedCommands()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		var macros = m.GetChangeMacroCommandProvider();
		long kept = macros.CreateObjectWithData(D("Title", "kept"));
		long gone = macros.CreateObjectWithData(D("Title", "gone"));
		macros.Commit();
		Sql(m, $"INSERT INTO ChangeCommand(ChangeMacroCommandID, Title) VALUES ({kept}, 'kept 1'), ({gone}, 'gone 1')");
		// SetDeleted only marks the row. CompactDatabase then removes it and its ChangeCommand
		// row, and keeps the ones for kept.
		Assert.True(macros.SetDeleted((int)gone));

		m.CompactDatabase();

		Assert.Equal("kept", Sql(m, "SELECT group_concat(Title) FROM ChangeMacroCommand"));
		Assert.Equal("kept 1", Sql(m, "SELECT group_concat(Title) FROM ChangeCommand"));
	}
}
