using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider.Sorted;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Shared.SortedList;

namespace BackEnd.Tests;

public class SortedViewTests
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

	static string Names(IList<IDataObject> objs) => string.Join("|", objs.Select(o => o.TryGetValue("FullName", out var v) ? v : o.ID));

	[Fact]
	public async Task Explore()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = AddPerson(m, "Ada /Lovelace/");
		long bob = AddPerson(m, "Bob /Smith/");
		long ann = AddPerson(m, "Ann /Lee/");
		long al = AddPerson(m, "Al /Lovelace/");
		var by = new[] { new SortDescriptor("FamilyName", true), new SortDescriptor("GivenName", true) };
		var people = m.GetPersonProvider();
		try {
		using var sorted = await ((SQLiteDataObjectProvider)people).GetSorted(by);
		Console.WriteLine("GetSorted count " + sorted.Count + ": " + Names(sorted.FetchRange(0, 10)));
		Console.WriteLine("idx ada " + sorted.GetIndexByObjectId(ada) + " first Lo " + sorted.FindFirstIndex("FamilyName", "Lo") + " all: " + string.Join(",", await sorted.FindAllIdx("FamilyName", "Lo")));
		await sorted.SetFilteredIds(new List<long> { ada, bob });
		Console.WriteLine("filtered " + sorted.Count + ": " + Names(sorted.FetchRange(0, 10)));
		} catch (Exception e) { Console.WriteLine("GetSorted: " + e); }
		try {
		using var sp = await people.GetSortedPeopleWithAKAEntities(new[] { new SortDescriptor("FullNameReversed", true) });
		Console.WriteLine("AKA count " + sp.Count + ": " + Names(sp.FetchRange(0, 10)));
		Console.WriteLine("idx ada " + sp.GetIndexByObjectId(ada) + " first Lo " + sp.FindFirstIndex("FamilyName", "Lo") + " all: " + string.Join(",", await sp.FindAllIdx("FamilyName", "Lo")));
		var p = people.GetObject(bob); p["GivenName"] = "Aaron"; p["FamilyName"] = "Adams"; people.Commit();
		sp.UpdateRecord(bob);
		Console.WriteLine("after update: " + Names(sp.FetchRange(0, 10)));
		await sp.SetFilteredIds(new List<long> { ada, bob });
		Console.WriteLine("filtered " + sp.Count + ": " + Names(sp.FetchRange(0, 10)));
		AddPerson(m, "Zed /Aa/");
		await sp.Update();
		Console.WriteLine("after Update " + sp.Count + ": " + Names(sp.FetchRange(0, 10)));
		} catch (Exception e) { Console.WriteLine("AKA: " + e); }
		try {
		using var sources = await m.GetSourceProvider().CreatePreparedSourceTextList(new Dictionary<int, string> { { 1, "Zeta" }, { 2, "alpha" }, { 3, "Beta" } });
		Console.WriteLine("sources " + sources.Count + ": " + string.Join("|", sources.FetchRange(0, 10).Select(o => o.ID + "=" + o["formattedText"])) + " first B " + sources.FindFirstIndex("formattedText", "B%") + " idx3 " + sources.GetIndexByObjectId(3));
		} catch (Exception e) { Console.WriteLine("Sources: " + e); }
		try {
		var rel = m.GetRelationshipProvider();
		long r = rel.CreateObjectWithData(new Dictionary<string, object> { { "Person1ID", ada }, { "Person2ID", al } });
		rel.Commit();
		var ch = m.GetChildProvider();
		ch.CreateObjectWithData(new Dictionary<string, object> { { "RelationshipID", r }, { "PersonID", ann } });
		ch.Commit();
		using var fc = await ((IPersonProviderExtended)people).GetFamilyCirclePeople(ada, 1, new SortDescriptor("Name", true));
		Console.WriteLine("fc " + fc.Count + " max " + fc.MaxFamilyCircleLevel + ": " + string.Join("|", fc.FetchRange(0, 10).Select(o => o["Id"] + "=" + o["Name"] + "/" + o["Age"])));
		} catch (Exception e) { Console.WriteLine("FC: " + e); }
	}
}
