/*
 * Tests the place provider on a temporary tree. The first test builds two people, a relationship
 * between them, three places and three facts that point at those places. It then checks name
 * lookups, reference counts, the places listed per person, the person's BirthPlace value and the
 * usage report rows against those facts. The second test checks that a lookup by a partial name
 * throws, and that a renamed place shows up in the person record.
 */
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class PlaceTests
{
	[Fact]
	public void PlacesUsedByFactsAreCountedAndReportedPerPerson()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var places = m.GetPlaceProvider();
		var facts = m.GetFactProvider();
		long john = Person(m), mary = Person(m);
		long rel = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", john, "Person2ID", mary));
		long boston = places.CreateObjectWithData(D("Name", "Boston"));
		long salem = places.CreateObjectWithData(D("Name", "Salem"));
		// No fact points at this third place, so it shows in the name list but in no count or
		// per-person list.
		places.CreateObjectWithData(D("Name", "Unused"));
		facts.CreateObjectWithData(D("LinkID", john, "LinkTableID", 5L, "FactTypeID", 2L, "Date", "1900", "PlaceID", boston));
		// The Private value 1 on Mary's fact is what the report later returns as factIsPrivate
		// true.
		facts.CreateObjectWithData(D("LinkID", mary, "LinkTableID", 5L, "FactTypeID", 2L, "Date", "1902", "PlaceID", salem, "Private", 1));
		// This fact hangs on the relationship (LinkTableID 7), not on a person, yet it counts for
		// both partners. It is Boston's second reference and it adds Boston to Mary's places.
		facts.CreateObjectWithData(D("LinkID", rel, "LinkTableID", 7L, "FactTypeID", 4L, "Text", "church", "PlaceID", boston));
		facts.Commit();

		Assert.Equal(salem, places.GetIdByPlaceName("Salem"));
		Assert.Equal(new[] { "Boston", "Salem", "Unused" }, places.GetAllPlaceNames().OrderBy(n => n));
		// Boston's two references are John's fact and the relationship fact.
		Assert.Equal(2, places.GetCountOfReferencesToPlace(boston));
		Assert.Equal(new[] { boston }, places.GetPlacesAssociatedWithPerson(john));
		// Mary gets Salem from her own fact and Boston through the relationship fact.
		Assert.Equal(new[] { boston, salem }, places.GetPlacesAssociatedWithPerson(mary).OrderBy(i => i));
		// John's type-2 fact at Boston is what the person record reports as BirthPlace.
		Assert.Equal("Boston", m.GetPersonProvider().GetObject(john)["BirthPlace"]);

		// Sorting by fact type puts Mary's type-2 Salem fact first and the type-4 relationship
		// fact second.
		var report = ((IPlaceProviderForReports)places).GetPlaceDataForPlaceUsageReport(new[] { mary }).OrderBy(r => r.factTypeId).ToList();
		Assert.Equal(2, report.Count);
		// Mary's fact has no Text, so factText comes back null.
		Assert.Equal((salem, "Salem", 2L, "1902", null, true),
			(report[0].id, report[0].placeName, report[0].factTypeId, report[0].factDateSimple, report[0].factText, report[0].factIsPrivate));
		// A person's own fact lists only that person.
		Assert.Equal(new[] { mary }, report[0].personIds);
		Assert.Equal((boston, "church", false), (report[1].id, report[1].factText, report[1].factIsPrivate));
		// The relationship fact lists both partners.
		Assert.Equal(new[] { john, mary }, report[1].personIds);

		// A saved edit not yet committed is in the report.
		var death = facts.GetObject(Fact(m, mary, 3L));
		death["PlaceID"] = boston;
		death.Save();
		// The count goes from 2 to 3: the Salem fact, the relationship fact and the edited fact
		// now placed at Boston.
		Assert.Equal(3, ((IPlaceProviderForReports)places).GetPlaceDataForPlaceUsageReport(new[] { mary }).Count());
	}

	[Fact]
	public void MissingNameThrowsAndRenamingReachesThePerson()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var places = m.GetPlaceProvider();
		long person = Person(m);
		long place = places.CreateObjectWithData(D("Name", "Salem"));
		Fact(m, person, 3L, "PlaceID", place);

		// The name must match in full, so the prefix "Sal" throws instead of returning the Salem
		// id.
		Assert.Throws<ObjectNotFoundException>(() => places.GetIdByPlaceName("Sal"));
		// An id with no person behind it returns false rather than throwing.
		Assert.False(places.PersonHasAssociatedPlaces(person + 1));
		Edit(places, place, "Name", "Salem, Massachusetts");
		Assert.Equal(place, places.GetIdByPlaceName("Salem, Massachusetts"));
		// The fact created with type 3 at this place feeds DeathPlace, and the person record shows
		// the new name after the rename.
		Assert.Equal("Salem, Massachusetts", m.GetPersonProvider().GetObject(person)["DeathPlace"]);
	}
}
