/*
 * Tests the providers for sources (citations), source links, web links, media links and
 * publications on a temporary tree. FindCitation is driven through its positional arguments one at
 * a time: a PID string, a comment, a page number, a URL, a master source title, a master source
 * PID string, a master source id and an optional title formatter. The other checks cover lookups
 * by person and by repository, the filter for unlinked sources, and publication lookup by name.
 */
using FTM.Data.DF;
using FTM.Data.DF.DataObjects;
using MyFamily.Shared;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class SourceTests
{
	[Fact]
	public void CitationsOfAMasterSourceAreFoundByCitationPersonAndRepository()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long repo = m.GetRepositoryProvider().CreateObjectWithData(D("Name", "State Archive"));
		// The master source belongs to the repository, which is how its citations are later
		// counted by repository.
		long ms = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Parish Register", "RepositoryID", repo));
		long person = Person(m);
		long fact = m.GetFactProvider().CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "FactTypeID", 2L, "Date", "1815"));
		var sources = m.GetSourceProvider();
		long c1 = sources.CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 12"));
		// c2 differs from c1 in its page and in having a comment.
		long c2 = sources.CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 13", "Comment", "entry 4"));
		var links = m.GetSourceLinkProvider();
		foreach (long c in new[] { c1, c2 })
			links.CreateObjectWithData(D("SourceID", c, "LinkID", fact, "LinkTableID", 2L));
		links.Commit();

		// Comment, page and master source id together pick out c2; c1 has no comment.
		Assert.Equal(c2, sources.FindCitation(null, "entry 4", "p. 13", null, null, null, (int)ms, null));
		// The person reaches both citations through its fact.
		Assert.Equal(new[] { (int)c1, (int)c2 }, sources.GetRelatedSourcesIds((int)person).OrderBy(i => i));
		// Both citations fall under the repository through their master source.
		Assert.Equal(2, sources.GetAssociatedSourcesCountByRepositoryID((int)repo));
		// For one fact and one citation there is a single link.
		Assert.Single(links.GetLinksForFactsAndSource(new HashSet<long> { fact }, c1));

		Edit(sources, c1, "PageNumber", "p. 99");
		// The lookup sees the edited page number.
		Assert.Equal(c1, sources.FindCitation(null, null, "p. 99", null, null, null, (int)ms, null));
		Delete(sources, c1);
		Assert.False(sources.ContainsObject(c1));
		// After c1 is deleted, only c2 remains under the repository.
		Assert.Single(sources.GetAssociatedSourcesByRepositoryID((int)repo));
	}

	[Fact]
	public void FindCitationMatchesByPidMasterSourceTitleFormatterAndUrl()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var sources = m.GetSourceProvider();
		long ms = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Census", "PID", 77L, "Author", "Office"));
		long other = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Bible"));
		// byPid sits under the other master source and has PID 5.
		long byPid = sources.CreateObjectWithData(D("MasterSourceID", other, "PageNumber", "p. 1", "PID", 5L));
		long c = sources.CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 1"));
		m.GetWebLinkProvider().CreateObjectWithData(D("LinkID", c, "LinkTableID", 16L, "Url", "https://census.example"));

		// A PID match wins even though no citation has page "p. 9".
		Assert.Equal(byPid, sources.FindCitation("5", null, "p. 9", null, null, null, null, null));
		// "77" is matched against the master source's PID, which picks c over byPid.
		Assert.Equal(c, sources.FindCitation(null, null, "p. 1", null, null, "77", null, null));
		Assert.Equal(c, sources.FindCitation(null, null, "p. 1", null, "Census", null, null, null));
		Func<IDataObject, string> format = o => o["Author"] + ": " + o["Title"];
		// With a formatter, the title argument is compared with the formatted text, here "Office:
		// Census".
		Assert.Equal(c, sources.FindCitation(null, null, "p. 1", null, "Office: Census", null, null, format));
		// c is found through its web link (LinkTableID 16) with this URL.
		Assert.Equal(c, sources.FindCitation(null, null, "p. 1", "https://census.example", null, null, null, null));
		// A URL linked to no citation gives -1, even with the right master source.
		Assert.Equal(-1, sources.FindCitation(null, null, "p. 1", "https://other.example", null, null, (int)ms, null));
		// A comment that matches nothing also gives -1.
		Assert.Equal(-1, sources.FindCitation(null, "no such", "p. 1", null, null, null, (int)ms, null));
	}

	[Fact]
	public void UnlinkedSourcesFollowTheMediaFilter()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var sources = m.GetSourceProvider();
		long linked = sources.CreateObjectWithData(D("PageNumber", "1"));
		long withMedia = sources.CreateObjectWithData(D("PageNumber", "2"));
		long bare = sources.CreateObjectWithData(D("PageNumber", "3"));
		// linked has a source link, so it never counts as unlinked.
		m.GetSourceLinkProvider().CreateObjectWithData(D("SourceID", linked, "LinkID", 1L, "LinkTableID", 5L));
		long file = m.GetMediaFileProvider().CreateObjectWithData(D("FileName", "~\\scan.jpg"));
		// This media link (LinkTableID 16) is what puts withMedia on the WithMedia side of the
		// filter.
		m.GetMediaLinkProvider().CreateObjectWithData(D("MediaFileID", file, "LinkID", withMedia, "LinkTableID", 16L));

		IEnumerable<long> Ids(SourceListFilterType f) => sources.GetUnlinkedSources(f).Select(o => o.ID).OrderBy(i => i);
		// All returns both unlinked sources; WithMedia and WithoutMedia split them by their media
		// link.
		Assert.Equal(new[] { withMedia, bare }, Ids(SourceListFilterType.All));
		Assert.Equal(new[] { withMedia }, Ids(SourceListFilterType.WithMedia));
		Assert.Equal(new[] { bare }, Ids(SourceListFilterType.WithoutMedia));
	}

	[Fact]
	public void PublicationIsStoredFoundByNameChangedAndDeleted()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var publications = m.GetPublicationProvider();
		long book = publications.CreateObjectWithData(D("Name", " Family Book "));
		long empty = publications.CreateObjectWithData(D("Name", "Draft"));
		// The name lookup ignores case and the spaces around the stored name.
		Assert.Equal(book, publications.FindByName("family BOOK"));
		Assert.Null(publications.FindByName("Other"));

		Edit(publications, empty, "Xml", "<book/>");
		// Only Draft has Xml set, and only its id comes back.
		Assert.Equal(new[] { empty }, publications.GetPublicationsIds());
		Delete(publications, empty);
		// After deletion the name is no longer found.
		Assert.Null(publications.FindByName("draft"));
	}
}
