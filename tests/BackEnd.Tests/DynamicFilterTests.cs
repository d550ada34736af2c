using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System.Drawing;

namespace BackEnd.Tests;

public class DynamicFilterTests
{
	static long AddPerson(IDatabaseManager m, string name)
	{
		var people = m.GetPersonProvider();
		long id = people.CreateObjectWithData(new Dictionary<string, object>());
		people.Commit();
		var facts = m.GetFactProvider();
		facts.CreateObjectWithData(new Dictionary<string, object> { { "LinkID", id }, { "LinkTableID", 5L }, { "FactTypeID", 1L }, { "Text", name } });
		facts.Commit();
		return id;
	}

	[Fact]
	public void Explore()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = AddPerson(m, "Ada /Lovelace/");
		long bob = AddPerson(m, "Bob /Smith/");
		long ann = AddPerson(m, "Ann /Lee/");
		var filters = m.GetDynamicFilterProvider();
		var items = m.GetDynamicFilterItemProvider();
		int f = filters.AddDynamicFilter("L people", DynamicFilterType.Regular, Color.Red, false);
		int i1 = items.AddDynamicFilterItem(f, "{}", "SELECT ID FROM Person WHERE FamilyName LIKE 'L%'", 0, 0, 1, 0);
		int i2 = items.AddDynamicFilterItem(f, "{}", "SELECT ID FROM Person WHERE GivenName = 'Ann'", 0, 0, 0, 0);
		var it = ((SQLiteDataObjectProvider)items).GetObject(i1); it["TableDependencyMask"] = 1L << 5; it.Save(); items.Commit();
		Console.WriteLine($"f={f} items {i1},{i2} order {((SQLiteDataObjectProvider)items).GetObject(i2)["OrderNum"]}");
		Console.WriteLine("persons from filter: " + string.Join(",", filters.GetPersonsFromFilter(f)));
		Console.WriteLine("invalid color before: " + filters.GetInvalidColorFilter());
		filters.RefreshFilter(f, true);
		Console.WriteLine("dyn persons: " + string.Join(",", filters.GetDynamicFilterPersons(f)));
		Console.WriteLine("invalid color after: " + filters.GetInvalidColorFilter());
		var colors = filters.GetColorsForPerson(ada);
		Console.WriteLine("colors: " + string.Join(";", colors?.Select(c => $"{c.ItemID}/{c.Colors}/{c.ColorIndex}/{c.ItemIsFrozen}/{c.ItemIsReady}") ?? new string[0]));
		filters.Froze(f);
		Console.WriteLine("invalidate frozen: " + filters.InvalidateFilters(1L << 5, false));
		filters.Unfroze(f);
		Console.WriteLine("invalidate unfrozen other mask: " + filters.InvalidateFilters(1L << 6, false));
		m.GetPersonProvider().GetObject(ada).Remove(); m.GetPersonProvider().Commit();
		Console.WriteLine("persons from filter after delete: " + string.Join(",", filters.GetPersonsFromFilter(f)) + " stored " + string.Join(",", filters.GetDynamicFilterPersons(f)));
		Console.WriteLine("invalidate unfrozen: " + filters.InvalidateFilters(1L << 5, false));
		Console.WriteLine("invalid color: " + filters.GetInvalidColorFilter());
		filters.RefreshFilter(f, true);
		Console.WriteLine("dyn persons: " + string.Join(",", filters.GetDynamicFilterPersons(f)) + " colors ada " + (filters.GetColorsForPerson(ada)?.Count.ToString() ?? "null"));
		var ids = ((IDynamicFilterIdProviderFactory)m).GetDynamicFilterIdProvider();
		Console.WriteLine("ids count: " + ids.GetCount(f));
		var q = ((SQLiteDatabaseManager)m).DatabaseQueue;
		string broken = "{\"Type\":24,\"SchemaVersion\":1,\"Name\":\"My \"best\" filter\"}";
		int bi = items.AddDynamicFilterItem(f, broken, null, 0, 0, 1, 0);
		int gi = items.AddDynamicFilterItem(f, "{\"Type\":24,\"SchemaVersion\":1,\"Name\":\"fine\"}", null, 0, 0, 1, 0);
		q.ExecuteSync(conn => {
			FTM.Data.DF.Utils.FilterJsonNameFixer.FixDynamicFilterItems(conn, CancellationToken.None);
			using var c = new SQLiteCommand("SELECT ID, FilterJson FROM DynamicFilterItem WHERE ID >= " + bi, conn);
			using var r = c.ExecuteReader(); while (r.Read()) Console.WriteLine("json " + r.GetInt64(0) + ": " + r.GetString(1));
			using var d = new SQLiteCommand("DROP TABLE DynamicFilterResultSet; CREATE TABLE DynamicFilterResultSet(ID INTEGER PRIMARY KEY, DynamicFilterID INTEGER NOT NULL REFERENCES DynamicFilter(ID), PersonID INTEGER NOT NULL REFERENCES Person(ID), ColorIndex INTEGER NOT NULL DEFAULT 0, UID TEXT); INSERT INTO DynamicFilterResultSet (DynamicFilterID, PersonID) VALUES (1, 2), (1, 2), (1, 3);", conn);
			d.ExecuteNonQuery();
		});
		m.FixDynamicFilterResultSet();
		q.ExecuteSync(conn => {
			using var c = new SQLiteCommand("SELECT count(*) FROM pragma_foreign_key_list('DynamicFilterResultSet'); ", conn);
			Console.WriteLine("fks: " + c.ExecuteScalar());
			using var c2 = new SQLiteCommand("SELECT group_concat(DynamicFilterID || ':' || PersonID) FROM DynamicFilterResultSet; ", conn);
			Console.WriteLine("rows: " + c2.ExecuteScalar());
		});
		Console.WriteLine("ids f1: " + string.Join(",", ids.Persons(1)) + " f7 " + string.Join(",", ids.Persons(7)));
	}
}
