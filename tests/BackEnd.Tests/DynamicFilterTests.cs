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
		Console.WriteLine("AddDynamicFilter => " + f);
		long fid = filters.CreateObjectWithData(new Dictionary<string, object> { { "Name", "L people" }, { "Colors", "Red" } });
		filters.Commit();
		long iid = items.CreateObjectWithData(new Dictionary<string, object> { { "FilterID", fid }, { "FilterSQL", "SELECT ID FROM Person WHERE FamilyName LIKE 'L%'" }, { "IncludeFilter", 1 }, { "OrderNum", 1 }, { "TableDependencyMask", 1L << 5 } });
		items.Commit();
		Console.WriteLine("persons from filter: " + string.Join(",", filters.GetPersonsFromFilter((int)fid)));
		filters.RefreshFilter((int)fid, true);
		Console.WriteLine("dyn persons: " + string.Join(",", filters.GetDynamicFilterPersons((int)fid)));
		var colors = filters.GetColorsForPerson(ada);
		Console.WriteLine("colors: " + string.Join(";", colors?.Select(c => $"{c.ItemID}/{c.Colors}/{c.ColorIndex}/{c.ItemIsFrozen}/{c.ItemIsReady}") ?? new string[0]));
		Console.WriteLine("invalidate: " + filters.InvalidateFilters(1L << 5, false));
		Console.WriteLine("invalid color: " + filters.GetInvalidColorFilter());
		Console.WriteLine("ids count: " + ((IDynamicFilterIdProviderFactory)m).GetDynamicFilterIdProvider().GetCount(fid));
		m.FixDynamicFilterResultSet();
	}
}
