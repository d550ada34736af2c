/*
 * Tests dynamic filters. Items hold SQL and JSON, RefreshFilter stores the matching people as a
 * result set, and an edit to a table in an item's TableDependencyMask marks the filter invalid
 * unless it is frozen. Group colour indexes are updated by difference and raise
 * ContentHasBeenChanged with person IDs. The last tests cover removing items, per-item person
 * lists, and repairs of an older result-set table and of filter JSON with unescaped quotes.
 */
using System.Data.SQLite;
using System.Drawing;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class DynamicFilterTests
{
	/// <summary>
	/// InvalidateFilters uses this bit to reach filters whose items depend on Person.
	/// </summary>
	const long PersonMask = 1L << 5;

	// A filter over family names starting with L, less anyone called Ann; its first item depends on Person.
	static int LFilter(IDatabaseManager m, Color? color)
	{
		int filter = m.GetDynamicFilterProvider().AddDynamicFilter("L", DynamicFilterType.Regular, color, false);
		var items = m.GetDynamicFilterItemProvider();
		var item = items.GetObject(items.AddDynamicFilterItem(filter, "{}", "SELECT ID FROM Person WHERE FamilyName LIKE 'L%'", 0, 0, 1, 0));
		// Only the first item gets the mask, so a Person edit invalidates the filter through it.
		item["TableDependencyMask"] = PersonMask;
		item.Save();
		items.AddDynamicFilterItem(filter, "{}", "SELECT ID FROM Person WHERE GivenName = 'Ann'", 0, 0, 0, 0);
		items.Commit();
		return filter;
	}

	[Fact]
	public void ColouredFilterListsItsPeopleAndIsRefreshedAfterAnEdit()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = Person(m, "Ada /Lovelace/"), bob = Person(m, "Bob /Smith/"), ann = Person(m, "Ann /Lee/");
		var filters = m.GetDynamicFilterProvider();
		int filter = LFilter(m, Color.Red);

		// The queries run at once, so ann drops out and only ada is returned, even before any
		// refresh.
		Assert.Equal(new[] { (int)ada }, filters.GetPersonsFromFilter(filter));
		// A coloured filter with no stored result set counts as the invalid colour filter until
		// RefreshFilter.
		Assert.Equal(filter, filters.GetInvalidColorFilter());
		filters.RefreshFilter(filter, true);
		Assert.Equal(new[] { ada }, filters.GetDynamicFilterPersons(filter));
		Assert.Null(filters.GetInvalidColorFilter());
		var colour = Assert.Single(filters.GetColorsForPerson(ada));
		// Colors holds the ARGB value as a decimal string.
		Assert.Equal((filter, Color.Red.ToArgb().ToString(), true), (colour.ItemID, colour.Colors, colour.ItemIsReady));
		Assert.Null(filters.GetColorsForPerson(bob));

		Rename(m, bob, "Bob /Lamb/");
		// bob now matches the L query, and InvalidateFilters reports one filter affected by the
		// Person edit.
		Assert.Equal(1, filters.InvalidateFilters(PersonMask, false));
		Assert.Equal(filter, filters.GetInvalidColorFilter());
		filters.RefreshFilter(filter, true);
		Assert.Equal(new[] { ada, bob }, filters.GetDynamicFilterPersons(filter).Order());
		Assert.Equal(2, m.GetDynamicFilterIdProvider().GetCount(filter));
	}

	[Fact]
	public void FrozenFilterStaysValidAndADeletedPersonLeavesOnRefresh()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = Person(m, "Ada /Lovelace/"), al = Person(m, "Al /Lee/");
		var filters = m.GetDynamicFilterProvider();
		int filter = LFilter(m, Color.Blue);
		filters.RefreshFilter(filter, true);

		filters.Froze(filter);
		// A frozen filter is skipped, so the call returns 0.
		Assert.Equal(0, filters.InvalidateFilters(PersonMask, false));
		Assert.True(Assert.Single(filters.GetColorsForPerson(al)).ItemIsFrozen);
		filters.Unfroze(filter);
		// The item does not depend on this mask bit, so nothing is invalidated.
		Assert.Equal(0, filters.InvalidateFilters(PersonMask << 1, false));

		Delete(m.GetPersonProvider(), al);
		// The live query sees the deletion at once, but the stored set keeps al until the filter
		// is invalidated and refreshed.
		Assert.Equal(new[] { (int)ada }, filters.GetPersonsFromFilter(filter));
		Assert.Equal(new[] { ada, al }, filters.GetDynamicFilterPersons(filter).Order());
		Assert.Equal(1, filters.InvalidateFilters(PersonMask, false));
		filters.RefreshFilter(filter, true);
		Assert.Equal(new[] { ada }, filters.GetDynamicFilterPersons(filter));
		Assert.Null(filters.GetColorsForPerson(al));
	}

	[Fact]
	public void GroupColourIndexesAreUpdatedByDifference()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		var ids = m.GetDynamicFilterIdProvider();
		var changed = new List<long>();
		ids.ContentHasBeenChanged += (_, e) => changed.AddRange(e.PersonsID ?? new[] { e.PersonID.Value });
		var journal = m.GetJournalProvider();
		journal.StartJournaling(Guid.NewGuid(), "v1");
		ids.InsertPersonGroupListWithColorIndex(3, false, new[] { Tuple.Create(5L, 1L), Tuple.Create(7L, 0L) });
		// The events from the first insert are cleared, so only the update's events are counted.
		changed.Clear();

		ids.UpdatePersonGroupListWithColorIndex(3, false, new[] { Tuple.Create(5L, 2L), Tuple.Create(7L, 0L) });
		// Only person 5's index changed, and it is reported twice, while the unchanged person 7 is
		// not reported.
		Assert.Equal(new[] { 5L, 5L }, changed);
		Assert.Equal(new[] { Tuple.Create(5L, 2L), Tuple.Create(7L, 0L) }, ids.PersonsWithColorIndex(3).OrderBy(p => p.Item1));
		Assert.Equal((0L, 1L), (ids.GetCount(3, 1), ids.GetCount(3, 2)));
		Assert.Equal(new[] { (3L, 2L) }, ids.GetColorsForPerson(5));
		// Repeating the same list changes nothing and raises no more events.
		ids.UpdatePersonGroupListWithColorIndex(3, false, new[] { Tuple.Create(5L, 2L), Tuple.Create(7L, 0L) });
		Assert.Equal(2, changed.Count);
		// An uncoloured group journals neither its inserts nor its deletes.
		Assert.DoesNotContain(journal.ChangesItemsFromVersion("v1", true), r => r.TableName == "DynamicFilterResultSet");
		// A removed row names its person, not its row.
		Delete(ids, long.Parse(Sql(m, "SELECT ID FROM DynamicFilterResultSet WHERE PersonID = 7")));
		Assert.Equal(7L, changed.Last());
	}

	[Fact]
	public void FilterItemsGiveTheirNamesJsonPersonsAndListsAndAreRemovedWithTheirRoot()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = Person(m, "Ada /Lovelace/");
		var filters = m.GetDynamicFilterProvider();
		var items = m.GetDynamicFilterItemProvider();
		int filter = filters.AddDynamicFilter("L", DynamicFilterType.Regular, null, false);
		int root = items.AddDynamicFilterItem(filter, "{\"Name\":\"Ls\"}", "SELECT ID FROM Person WHERE FamilyName LIKE 'L%'", 0, 0, 1, 0);
		int child = items.AddDynamicFilterItem(filter, "{\"Name\":\"no Ann\"}", "SELECT ID FROM Person WHERE GivenName = 'Ann'", 0, 0, 0, root);
		filters.RefreshFilter(filter, false);
		Assert.Equal(new[] { Tuple.Create(root, "Ls") }, items.GetDynamicFilterItems());
		Assert.Equal(new[] { ada }, items.GetDynamicFilterPersons(filter));
		Assert.Equal("{\"Name\":\"no Ann\"}", items.GetFilterItemJSON(child));
		items.CreateFilterItemList(root);
		// CreateFilterItemList makes a table named FilterItemList_ plus the item ID, and one
		// person is added to it by SQL.
		Sql(m, $"INSERT INTO FilterItemList_{root} VALUES ({ada})");
		Assert.Equal(new[] { ada }, filters.GetPersonsFromFilterItemList(root));

		// The item provider's call keeps the root item and drops its child; the filter provider's
		// call with true removes the root as well.
		items.RemoveAllFiltersItems(filter);
		Assert.Equal("1", Sql(m, $"SELECT count(*) FROM DynamicFilterItem WHERE FilterID = {filter}"));
		Assert.Equal(root, Assert.Single(items.GetDynamicFilterItems()).Item1);
		filters.RemoveAllFiltersItems(filter, true);
		Assert.Empty(items.GetDynamicFilterItems());
	}

	[Fact]
	public void OldResultSetAndBrokenFilterNamesAreRepaired()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long bob = Person(m, "Bob /Smith/"), ann = Person(m, "Ann /Lee/");
		int filter = m.GetDynamicFilterProvider().AddDynamicFilter("old", DynamicFilterType.Regular, null, false);
		m.DatabaseQueue.ExecuteSync(conn =>
		{
			using var cmd = new SQLiteCommand("DROP TABLE IF EXISTS DynamicFilterResultSet; CREATE TABLE DynamicFilterResultSet(ID INTEGER PRIMARY KEY, " +
				"DynamicFilterID INTEGER NOT NULL REFERENCES DynamicFilter(ID), PersonID INTEGER NOT NULL REFERENCES Person(ID), ColorIndex INTEGER NOT NULL DEFAULT 0, UID TEXT); " +
				$"INSERT INTO DynamicFilterResultSet (DynamicFilterID, PersonID) VALUES ({filter}, {bob}), ({filter}, {bob}), ({filter}, {ann});", conn);
			cmd.ExecuteNonQuery();
		});
		// The rebuilt table has no foreign keys, and the duplicate bob row is gone, leaving bob
		// and ann.
		m.FixDynamicFilterResultSet();
		Assert.Equal("0", Sql(m, "SELECT count(*) FROM pragma_foreign_key_list('DynamicFilterResultSet')"));
		Assert.Equal(new[] { bob, ann }, m.GetDynamicFilterProvider().GetDynamicFilterPersons(filter));

		const string header = "{\"Type\":24,\"SchemaVersion\":1,\"Name\":";
		var items = m.GetDynamicFilterItemProvider();
		// The Name value holds bare quotes, so the JSON is invalid; the fixer escapes them and
		// leaves the valid item unchanged.
		int broken = items.AddDynamicFilterItem(filter, header + "\"My \"best\" filter\"}", null, 0, 0, 1, 0);
		int good = items.AddDynamicFilterItem(filter, header + "\"fine\"}", null, 0, 0, 1, 0);
		m.DatabaseQueue.ExecuteSync(conn => FilterJsonNameFixer.FixDynamicFilterItems(conn, CancellationToken.None));
		Assert.Equal(header + "\"My \\\"best\\\" filter\"}", Sql(m, $"SELECT FilterJson FROM DynamicFilterItem WHERE ID = {broken}"));
		Assert.Equal(header + "\"fine\"}", Sql(m, $"SELECT FilterJson FROM DynamicFilterItem WHERE ID = {good}"));
	}
}
