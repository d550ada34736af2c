/*
 * Tests sorted, updatable views over provider tables. The views order rows by sort descriptors,
 * page them with FetchRange, map ids to indexes and find rows by prefix or LIKE pattern. They can
 * be narrowed by id lists in include or exclude mode and re-sorted after edits. Views come from
 * awaiting GetSorted on a provider cast to SQLiteDataObjectProvider, or from provider methods for
 * the alternate-name person list, the family circle and prepared source texts. Every view is
 * disposed through using.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using FTM.Shared.SortedList;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class SortedViewTests
{
	/// <summary>
	/// Ascending by family name, with ties broken by given name.
	/// </summary>
	static readonly SortDescriptor[] FamilyThenGiven = { new("FamilyName", true), new("GivenName", true) };

	/// <summary>
	/// The cast limits this helper to providers that really are SQLiteDataObjectProvider; any other
	/// provider throws InvalidCastException.
	/// </summary>
	static Task<IUpdatableSortedDataProvider> Sorted(IDataObjectProvider provider, IEnumerable<SortDescriptor> by) =>
		((SQLiteDataObjectProvider)provider).GetSorted(by);

	[Fact]
	public async Task PeopleSortByFamilyThenGivenNameAndAreFoundByPrefix()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long bob = Person(m, "Bob /Smith/"), ann = Person(m, "Ann /Lee/"), al = Person(m, "Al /Lovelace/"), ada = Person(m, "Ada /Lovelace/");

		using var sorted = await Sorted(m.GetPersonProvider(), FamilyThenGiven);
		// Lee comes before Lovelace, which comes before Smith. Within Lovelace, Ada comes before
		// Al.
		Assert.Equal(new[] { ann, ada, al, bob }, sorted.GetOrderedIDs());
		// FetchRange(1, 2) starts at index 1 and takes two rows, so it skips Ann at index 0.
		Assert.Equal(new[] { "Ada Lovelace", "Al Lovelace" }, sorted.FetchRange(1, 2).Select(p => p["FullName"]));
		Assert.Equal(3, sorted.GetIndexByObjectId(bob));
		// The first family name starting with "Lo" is at index 1 (Ada). A search from index 2
		// returns 2 for Al, so the start index itself is included.
		Assert.Equal((1L, 2L), (sorted.FindFirstIndex("FamilyName", "Lo"), sorted.FindNextIndex("FamilyName", "Lo", 2)));
		Assert.Equal(new[] { ada, al }, await sorted.FindAllIdx("FamilyName", "Lo"));
	}

	[Fact]
	public async Task SortedPeopleAreNarrowedAndFollowEdits()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long bob = Person(m, "Bob /Smith/"), ann = Person(m, "Ann /Lee/"), ada = Person(m, "Ada /Lovelace/");
		using var sorted = await Sorted(m.GetPersonProvider(), FamilyThenGiven);

		// Only the listed ids remain, in sort order rather than list order.
		await sorted.SetFilteredIds(new List<long> { bob, ada });
		Assert.Equal(new[] { ada, bob }, sorted.GetOrderedIDs());
		// A record outside the list moves no row.
		Rename(m, ann, "Ann /Mid/");
		// Ann is outside the filter, so her edit leaves the indexes of the remaining rows as they
		// were.
		sorted.UpdateRecord(ann);
		Assert.Equal((0L, 1L), (sorted.GetIndexByObjectId(ada), sorted.GetIndexByObjectId(bob)));
		// Exclude mode inverts the list and keeps everyone except bob and ada.
		await sorted.SetFilteredIds(new List<long> { bob, ada }, FilterMode.Exclude);
		Assert.Equal(new[] { ann }, sorted.GetOrderedIDs());
		// An empty include list removes the filter, and all three people come back.
		await sorted.SetFilteredIds(new List<long>());
		Assert.Equal(3, sorted.Count);

		Rename(m, ann, "Ann /Zulu/");
		// UpdateRecord re-sorts the edited person: Zulu now comes after Smith.
		sorted.UpdateRecord(ann);
		Assert.Equal(new[] { ada, bob, ann }, sorted.GetOrderedIDs());
		long abe = Person(m, "Abe /Adams/");
		// Update picks up a person created after the view was built; Adams sorts first.
		await sorted.Update();
		Assert.Equal(new[] { abe, ada, bob, ann }, sorted.GetOrderedIDs());

		// This sorts descending by FullName formatted as the given name alone: Bob, Ann, Ada, Abe.
		using var byFormat = await Sorted(m.GetPersonProvider(), new[] { new SortDescriptor("FullName", false, "FORMAT_PERSON_NAME", "{GivenName}", null) });
		Assert.Equal(new[] { bob, ann, ada, abe }, byFormat.GetOrderedIDs());
		// Finds match the formatted value. "Ad" hits Ada at index 2, not Abe Adams at index 3.
		Assert.Equal(2, byFormat.FindFirstIndex("FullName", "Ad"));
	}

	[Fact]
	public async Task PersonListShowsAlternateNamesAndRejectsNameParts()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long bob = Person(m, "Bob /Smith/"), ann = Person(m, "Ann /Lee/");
		// A type-46 fact whose Text holds an alternate name gives bob a second row in the
		// alternate-name list.
		long aka = Fact(m, bob, 46L, "Text", "Rob /Adams/", "Preferred", 1);
		var people = m.GetPersonProvider();
		// This list rejects descriptors on name parts such as FamilyName with ArgumentException.
		await Assert.ThrowsAsync<ArgumentException>(() => people.GetSortedPeopleWithAKAEntities(FamilyThenGiven));

		using var sorted = await people.GetSortedPeopleWithAKAEntities(new[] { new SortDescriptor("FullNameReversed", true) });
		// Sorted by reversed name: Adams (bob's alternate row), then Lee (ann), then Smith (bob's
		// main row).
		Assert.Equal(new[] { bob, ann, bob }, sorted.GetOrderedIDs());
		// Row 0 is the alternate-name row and row 2 is the main row.
		Assert.Equal((true, false), (sorted.IsAKARecord(0), sorted.IsAKARecord(2)));
		// With considerAka false, the index of bob's main row is returned.
		Assert.Equal(2, sorted.GetIndexByPersonId(bob, considerAka: false));
		// The alternate-name row is found by its own name, the main row by the main name.
		Assert.Equal(new[] { bob }, await sorted.FindAllIdx("FullNameReversed", "Adams"));
		Assert.Equal(new[] { bob }, await sorted.FindAllIdx("FullNameReversed", "Smith"));
		Rename(m, ann, "Ann /Zulu/");
		sorted.UpdateRecord(ann);
		// Ann moves past Smith: Adams, Smith, Zulu.
		Assert.Equal(new[] { bob, bob, ann }, sorted.GetOrderedIDs());
		Edit(m.GetFactProvider(), aka, "Text", "Rob /Zz/");
		// UpdateAKARecord re-sorts only the alternate row. Zz sorts after Zulu, so bob's alternate
		// row moves to the end.
		sorted.UpdateAKARecord(bob);
		Assert.Equal(new[] { bob, ann, bob }, sorted.GetOrderedIDs());
		// The finds read the edited alternate name; the pairs overload matches each row on its own name.
		Assert.Equal((2L, -1L), (sorted.FindFirstIndex("FullNameReversed", "Zz"), sorted.FindFirstIndex("FullNameReversed", "Adams")));
		Assert.Equal(new[] { bob }, await sorted.FindAllIdx(("FullNameReversed", "Zz")));
		Assert.Equal(new[] { bob }, await sorted.FindAllIdx(("FullNameReversed", "Smith")));
		// The id filter works on this list as well.
		await sorted.SetFilteredIds(new List<long> { ann });
		Assert.Equal(new[] { ann }, sorted.GetOrderedIDs());
	}

	[Fact]
	public async Task OtherTablesFamilyCircleAndCustomTablesSort()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		var places = m.GetPlaceProvider();
		// The four places are committed before the view is built.
		foreach (var name in new[] { "Paris", "Lyon", "Berlin", "London" })
			places.CreateObjectWithData(D("Name", name));
		places.Commit();
		// The filter clause with its ? placeholder and the argument "L%" keeps names starting with
		// L, sorted as London then Lyon.
		using (var sorted = await ((SQLiteDataObjectProvider)places).GetSorted(new[] { new SortDescriptor("Name", true) }, "Name LIKE ?", "L%"))
		{
			// Asking for five rows returns only the two that exist.
			Assert.Equal(new[] { "London", "Lyon" }, sorted.FetchRange(0, 5).Select(p => p["Name"]));
			// Indexes are positions within the filtered view.
			Assert.Equal(1, sorted.FindFirstIndex("Name", "Ly"));
		}

		long ada = Person(m, "Ada /Lovelace/"), al = Person(m, "Al /Lovelace/"), ann = Person(m, "Ann /Lee/"), bob = Person(m, "Bob /Smith/");
		// ada and al form the couple, and ann is added below as their child.
		long couple = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", ada, "Person2ID", al));
		m.GetRelationshipProvider().Commit();
		m.GetChildProvider().CreateObjectWithData(D("RelationshipID", couple, "PersonID", ann));
		m.GetChildProvider().Commit();
		using (var circle = await ((IPersonProviderExtended)m.GetPersonProvider()).GetFamilyCirclePeople(ada, 1, new SortDescriptor("Name", true)))
		{
			// At level 1 around ada, the circle holds ann and ada only.
			Assert.Equal(new[] { ann, ada }, circle.GetOrderedIDs());
			Assert.Equal(2, circle.MaxFamilyCircleLevel);
			await circle.SetFamilyCircleLevel(circle.MaxFamilyCircleLevel);
			// At the maximum level al appears, and so does bob, who has no relationship here.
			Assert.Equal(new[] { ann, ada, al, bob }, circle.GetOrderedIDs());
			// An empty include list leaves the whole circle.
			await circle.SetFilteredIds(new List<long>());
			Assert.Equal(new[] { ann, ada, al, bob }, circle.GetOrderedIDs());
			await circle.SetFilteredIds(new List<long> { bob, ada });
			Assert.Equal(new[] { ada, bob }, circle.GetOrderedIDs());
			// Assigning the FilteredIds property also narrows the rows.
			circle.FilteredIds = new List<long> { al };
			Assert.Equal(new[] { al }, circle.GetOrderedIDs());
			await circle.SetFilteredIds(new List<long> { al }, FilterMode.Exclude);
			Assert.Equal(new[] { ann, ada, bob }, circle.GetOrderedIDs());
			// Excluding nobody shows the whole circle.
			await circle.SetFilteredIds(new List<long>(), FilterMode.Exclude, false);
			Assert.Equal(new[] { ann, ada, al, bob }, circle.GetOrderedIDs());
			// UpdatePersonInfo changes the Name and Age values of ada's row, which is at index 1.
			circle.UpdatePersonInfo(ada, "Queen", 36);
			Assert.Equal(("Queen", 36L), ((string)circle.FetchRange(1, 1)[0]["Name"], Convert.ToInt64(circle.FetchRange(1, 1)[0]["Age"])));
		}

		using var texts = await m.GetSourceProvider().CreatePreparedSourceTextList(new Dictionary<int, string> { { 1, "Zeta" }, { 2, "alpha" }, { 3, "Beta" } });
		// Sorting ignores case: alpha, Beta, Zeta, which are ids 2, 3 and 1.
		Assert.Equal(new long[] { 2, 3, 1 }, texts.GetOrderedIDs());
		// The find patterns use LIKE wildcards, and "b%" matches Beta at index 1. Id 1 (Zeta) sits
		// at index 2.
		Assert.Equal((1L, 2L), (texts.FindFirstIndex("formattedText", "b%"), texts.GetIndexByObjectId(1)));
		// "%ET%" matches Beta and Zeta regardless of case.
		Assert.Equal(new long[] { 3, 1 }, await texts.FindAllIdx("formattedText", "%ET%"));

		long paris = places.GetObjectIDByFilter("Name = ?", "Paris");
		long born = Fact(m, Person(m), 2L, "PlaceID", paris);
		// Joins the Place table by its ID to Fact.PlaceID and brings in its Name column.
		var withPlace = new JoinedTableDescription("Place", null, new List<string> { "Name" }, "ID", "Fact", "PlaceID");
		// The where clause keeps facts that have a place, and born is the only one.
		using (var facts = await ((SQLiteDataObjectProvider)m.GetFactProvider()).GetSorted(new[] { withPlace }, new[] { new SortDescriptor("ID", true) }, "Fact.PlaceID IS NOT NULL", null))
			Assert.Equal(new[] { born }, facts.GetOrderedIDs());
	}
}
