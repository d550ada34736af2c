using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using MyFamily.Shared;

namespace BackEnd.Tests;

public class SourceTests
{
	static Dictionary<string, object> D(params object[] kv)
	{
		var d = new Dictionary<string, object>();
		for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
		return d;
	}

	[Fact]
	public void Scratch()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long repo = m.GetRepositoryProvider().CreateObjectWithData(D("Name", "State Archive"));
		long ms = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Parish Register", "RepositoryID", repo));
		long person = m.GetPersonProvider().CreateObjectWithData(D());
		m.GetPersonProvider().Commit();
		long fact = m.GetFactProvider().CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "FactTypeID", 2L, "Date", "1815"));
		m.GetFactProvider().Commit();
		var sources = m.GetSourceProvider();
		long c1 = sources.CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 12"));
		long c2 = sources.CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 13", "Comment", "entry 4"));
		var links = m.GetSourceLinkProvider();
		links.CreateObjectWithData(D("SourceID", c1, "LinkID", fact, "LinkTableID", 2L));
		links.CreateObjectWithData(D("SourceID", c2, "LinkID", fact, "LinkTableID", 2L));
		links.Commit();
		Console.WriteLine($"find {sources.FindCitation(null, "entry 4", "p. 13", null, null, null, (int)ms, null)} c2={c2}");
		Console.WriteLine($"find title {sources.FindCitation(null, null, "p. 12", null, "Parish Register", null, null, null)} c1={c1}");
		Console.WriteLine("related " + string.Join(",", sources.GetRelatedSourcesIds((int)person)));
		Console.WriteLine("byrepo " + sources.GetAssociatedSourcesByRepositoryID((int)repo).Count + " " + sources.GetAssociatedSourcesCountByRepositoryID((int)repo));
		Console.WriteLine("unlinked " + sources.GetUnlinkedSources(SourceListFilterType.All).Count);
		Console.WriteLine("linksforfacts " + links.GetLinksForFactsAndSource(new HashSet<long> { fact }, c1).Count);
		var list = sources.CreatePreparedSourceTextList(new Dictionary<int, string> { { (int)c1, "b" }, { (int)c2, "a" } }).Result;
		Console.WriteLine("prepared " + list.GetType());
		var o = sources.GetObject(c1); o["PageNumber"] = "p. 99"; o.Save(); sources.Commit();
		Console.WriteLine("changed " + sources.GetObject(c1)["PageNumber"]);
		o.Remove(); sources.Commit();
		Console.WriteLine("removed " + sources.ContainsObject(c1) + " " + sources.GetCount());
		var pubs = m.GetPublicationProvider();
		long pub = pubs.CreateObjectWithData(D("Name", " Family Book "));
		Console.WriteLine($"pub {pubs.FindByName("family BOOK")} {pub}");
	}
}
