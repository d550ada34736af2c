/*
 * Tests the fact provider: lookups by person, relationship, place, note and regular expression,
 * fact counts across people, and the Preferred flag that picks which dated fact fills a person's
 * summary column. It also checks that user-added fact types get IDs from 1000 on, and that
 * numbering continues after reopening.
 */
using FTM.Data.DF;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class FactTests
{
	[Fact]
	public void FactsOfPeopleAndRelationshipsAreFoundByPlaceNoteAndText()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var facts = m.GetFactProvider();
		long john = Person(m), mary = Person(m);
		long rel = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", john, "Person2ID", mary));
		long salem = m.GetPlaceProvider().CreateObjectWithData(D("Name", "Salem"));
		long name = Fact(m, john, 1L, "Text", "John /Smith/");
		long birth = Fact(m, john, 2L, "Date", "3 Mar 1888", "PlaceID", salem);
		long marriage = Fact(m, rel, 4L, "LinkTableID", 7L, "Date", "1910");
		long hobbyType = m.GetFactTypeProvider().CreateObjectWithData(D("Name", "Hobby"));
		long hobby = Fact(m, john, hobbyType, "Text", "Fishing");
		// The note links to the hobby fact through LinkTableID 2, which GetFactIdsByNoteId follows
		// back.
		long note = m.GetNoteProvider().CreateObjectWithData(D("LinkID", hobby, "LinkTableID", 2L, "NoteText", "weekends"));
		m.GetNoteProvider().Commit();

		Assert.True(hobbyType >= 1000);
		// The marriage fact is linked to the relationship through LinkTableID 7, yet it is also
		// listed among john's facts.
		Assert.Equal(new[] { name, birth, marriage, hobby }, facts.GetFactsForPeople(new List<int> { (int)john })[(int)john].Select(f => (long)f["ID"]).OrderBy(i => i));
		Assert.Equal(new[] { marriage }, facts.GetFactsForRelationships(new List<int> { (int)rel })[(int)rel].Select(f => (long)f["ID"]));
		Assert.Equal(rel, facts.GetAssociatedRelationship(marriage));
		Assert.Equal(new[] { birth }, facts.GetFactIdsByPlaceId(salem));
		Assert.Equal(new[] { hobby }, facts.GetFactIdsByNoteId(note));
		// Matching ignores case and covers fact text, place name and date; Item2 is the ID of the
		// fact found.
		Assert.Equal(hobby, facts.FindFactsByRegexp("^fish", 0).Item2);
		Assert.Equal(birth, facts.FindFactsByRegexp("Salem", 0).Item2);
		Assert.Equal(marriage, facts.FindFactsByRegexp("1910", 0).Item2);
	}

	[Fact]
	public void CountsTakeACouplesFactOnceAndPlaceListsSeeNewFactTypes()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var facts = m.GetFactProvider();
		long john = Person(m, "John /Smith/"), mary = Person(m);
		long rel = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", john, "Person2ID", mary));
		long salem = m.GetPlaceProvider().CreateObjectWithData(D("Name", "Salem"));
		Fact(m, rel, 4L, "LinkTableID", 7L, "Date", "1910");
		long birth = Fact(m, john, 2L, "PlaceID", salem);
		// John's name and birth, and the couple's marriage once.
		Assert.Equal(3, facts.GetFactCountAssociatedWithPersons(new List<long> { john, mary }));

		// Each pair holds a person and their fact at the place.
		Assert.Equal(new[] { Tuple.Create(john, birth) }, facts.GetPeopleAndFactsForPlace(new[] { salem }));
		long hobbyType = m.GetFactTypeProvider().CreateObjectWithData(D("Name", "Hobby"));
		long hobby = Fact(m, john, hobbyType, "PlaceID", salem);
		// The fact of the new user type is found as well, so the place query covers types added
		// later.
		Assert.Equal(new[] { birth, hobby }, facts.GetPeopleAndFactsForPlace(new[] { salem }).Select(t => t.Item2).OrderBy(i => i));
	}

	[Fact]
	public void PreferredFlagPicksTheFactThePersonShows()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var facts = m.GetFactProvider();
		long person = Person(m);
		long first = Dated(m, person, 2L, 1900);
		long second = Dated(m, person, 2L, 1901);
		long death = Fact(m, person, 3L, "Preferred", true);
		object BirthDate() => m.GetPersonProvider().GetObject(person)["BirthDate"];
		// There are two births and no preferred flag, and the first birth's date fills BirthDate.
		Assert.Equal("1900", BirthDate());

		// The call returns the IDs of the person's other type-2 facts, leaving out the one given;
		// the death fact keeps its flag.
		Assert.Equal(new[] { first }, facts.ResetPreferredFlag(person, 5, 2L, second));
		facts.SetPreferredFlag(second);
		Assert.Equal("1901", BirthDate());
		Assert.Equal((0L, 1L, 1L), (Convert.ToInt64(facts.GetObject(first)["Preferred"]), Convert.ToInt64(facts.GetObject(second)["Preferred"]),
			Convert.ToInt64(facts.GetObject(death)["Preferred"])));

		// Without an excluded ID both births are returned and BirthDate falls back to 1900, while
		// a type the person lacks returns none.
		Assert.Equal(new[] { first, second }, facts.ResetPreferredFlag(person, 5, 2L).OrderBy(i => i));
		Assert.Equal("1900", BirthDate());
		Assert.Empty(facts.ResetPreferredFlag(person, 5, 99L));
	}

	[Fact]
	public void FindFactsByRegexpReadsNamesFormattedAndContinuesAfterARow()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var facts = m.GetFactProvider();
		long a = Fact(m, 1, 1L, "Text", "John /Smith/");
		long b = Fact(m, 2, 1L, "Text", "Ann /Smith/");

		// Names are matched in displayed form without slashes, so "/Smith/" below finds nothing.
		var hit = facts.FindFactsByRegexp("John Smith", 0);
		Assert.Equal(a, hit.Item2);
		// Item1 is the place to resume from: passing it finds the next match, and after the last
		// match the result is null.
		Assert.Equal(b, facts.FindFactsByRegexp("Smith", hit.Item1).Item2);
		Assert.Null(facts.FindFactsByRegexp("Smith", facts.FindFactsByRegexp("Smith", hit.Item1).Item1));
		Assert.Null(facts.FindFactsByRegexp("/Smith/", 0));
	}

	[Fact]
	public void UserFactTypesNumberFrom1000AlsoAfterReopening()
	{
		using var tree = new TempTree();
		using (IDatabaseManager m = tree.Open())
		{
			Assert.Equal(1000L, m.GetFactTypeProvider().CreateObjectWithData(D("Name", "Hobby")));
			m.GetFactTypeProvider().Commit();
		}
		using (IDatabaseManager m = tree.Open())
		{
			var types = m.GetFactTypeProvider();
			// The next user type ID after reopening is 1001, so numbering continues from the
			// stored rows.
			Assert.Equal(1001L, types.CreateObjectWithData(D("Name", "Pet")));
			types.Commit();
			Assert.Equal("Hobby", types.GetObject(1000)["Name"]);
		}
	}
}
