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

	static void Rename(IDatabaseManager m, long person, string name)
	{
		var facts = m.GetFactProvider();
		var f = ((SQLiteDataObjectProvider)facts).GetObjectByFilter("LinkID = ? AND FactTypeID = 1", person);
		f["Text"] = name; f.Save(); facts.Commit();
	}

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
		Rename(m, ann, "Ann /Zulu/"); sorted.UpdateRecord(ann);
		Console.WriteLine("person now: " + people.GetObject(ann)["FullName"] + " / " + people.GetObject(ann)["FamilyName"]);
		Console.WriteLine("upd: " + Names(sorted.FetchRange(0, 10)));
		Rename(m, ann, "Ann /Lee/"); await sorted.Update();
		Console.WriteLine("Update: " + Names(sorted.FetchRange(0, 10)));
		await sorted.SetFilteredIds(new List<long> { ada, bob });
		Console.WriteLine("filtered " + sorted.Count + ": " + Names(sorted.FetchRange(0, 10)));
		} catch (Exception e) { Console.WriteLine("GetSorted: " + e); }
		try {
		using var sp = await people.GetSortedPeopleWithAKAEntities(new[] { new SortDescriptor("FullNameReversed", true) });
		Console.WriteLine("AKA count " + sp.Count + ": " + Names(sp.FetchRange(0, 10)));
		Console.WriteLine("idx ada " + sp.GetIndexByObjectId(ada) + " first Lo " + sp.FindFirstIndex("FamilyName", "Lo") + " all: " + string.Join(",", await sp.FindAllIdx("FamilyName", "Lo")));
		Rename(m, bob, "Aaron /Adams/");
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
		using var fs = await ((SQLiteDataObjectProvider)people).GetSorted(new[] { new SortDescriptor(true, "FORMAT_PERSON_NAME", "{GivenName}") });
		Console.WriteLine("formatted: " + Names(fs.FetchRange(0, 10)) + " find Bo " + fs.FindFirstIndex("Formatted_FORMAT_PERSON_NAME", "Bo") + " all " + string.Join(",", await fs.FindAllIdx("Formatted_FORMAT_PERSON_NAME", "A")));
		Rename(m, ann, "Zoe /Lee/"); fs.UpdateRecord(ann);
		Console.WriteLine("formatted upd: " + Names(fs.FetchRange(0, 10)));
		using var fp = await people.GetSortedPeopleWithAKAEntities(new[] { new SortDescriptor("FullName", true, "FORMAT_PERSON_NAME", "{FamilyName} {GivenName}", null) });
		Console.WriteLine("person formatted: " + string.Join(",", fp.GetOrderedIDs()));
		} catch (Exception e) { Console.WriteLine("Formatted: " + e); }
		try {
		var places = m.GetPlaceProvider();
		foreach (var n in new[]{"Paris","London","Berlin","Lyon"}) places.CreateObjectWithData(new Dictionary<string, object>{{"Name", n}});
		places.Commit();
		using var ps = await ((SQLiteDataObjectProvider)places).GetSorted(new[]{ new SortDescriptor("Name", true)}, "Name LIKE ?", "L%");
		Console.WriteLine("places " + ps.Count + ": " + string.Join("|", ps.FetchRange(0,10).Select(o => o["Name"])) + " idxLyon " + ps.FindFirstIndex("Name","Ly"));
		} catch (Exception e) { Console.WriteLine("Places: " + e); }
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
