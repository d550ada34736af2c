/*
 * Tests the person provider against a fresh tree database from TempTree, filled through the
 * TreeData helpers, which add each name, sex, birth and death as a committed fact of the person.
 * The assertions check the person row's columns derived from those facts, family walks, living
 * checks, duplicate search within one file and against a second file, column-limited reads,
 * creation defaults, and a full walk that stays stable while rows change.
 */
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Shared;
using MyFamily.Shared;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class PeopleTests
{
	/// <summary>
	/// Runs the quick duplicate search with birth years compared within one year and collects each
	/// reported pair as "firstID-secondID". The provider hands back a task that is not yet running,
	/// so it is started here before being waited on.
	/// </summary>
	static List<string> Duplicates(IDatabaseManager m, bool soundex, string otherFile = null)
	{
		var found = new List<string>();
		var task = m.GetPersonProvider().QuickFindDuplicates(new QuickSearchParameters { UseSoundex = soundex, CompareBirthDates = true, BirthYearDelta = 1 },
			(a, b) => { found.Add(a + "-" + b); return true; }, otherFile);
		task.Start();
		task.Wait();
		return found;
	}

	[Fact]
	public void PeopleAreAddedListedAndWalkedThroughTheirFamily()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		long father = Person(m, "John /Smith/", "M", 1900, 1970);
		long mother = Person(m, "Mary /Jones/", "F", 1902);
		long child = Person(m, "Ann /Smith/", "F", 1990);
		long rel = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", father, "Person2ID", mother));
		m.GetChildProvider().CreateObjectWithData(D("PersonID", child, "RelationshipID", rel));
		m.GetChildProvider().Commit();

		var john = people.GetObject(father);
		// The name fact "John /Smith/" becomes "John Smith" and "Smith, John". Sex "M" is stored
		// as 0 and "F" as 1.
		Assert.Equal(("John Smith", "Smith, John", 0L, "1900", 1900L, "1970"),
			((string)john["FullName"], (string)john["FullNameReversed"], Convert.ToInt64(john["Sex"]), (string)john["BirthDate"],
				Convert.ToInt64(john["BirthDateYear"]), (string)john["DeathDate"]));
		Assert.Equal(new[] { father, mother, child }, people.GetAllIDs().OrderBy(i => i));
		Assert.Equal(father, people.GetFirstPerson());
		Assert.Equal(mother, people.GetFirstPerson(father));
		Assert.Equal(new Dictionary<string, int> { { "Jones", 1 }, { "Smith", 2 } }, people.GetPersonFamilyNameUsage());
		// With false the years come back newest first: 1990, 1902, 1900.
		Assert.Equal(new[] { 1990, 1902, 1900 }, people.GetAllSortedBirthDateYears(false));
		// The ancestor walk includes the root itself along with both parents. The descendant walk
		// below includes the root but not the spouse, while GetAllDescendants leaves the root out.
		Assert.Equal(new[] { father, mother, child }, people.GetAncestorsByRootPersonId(child).OrderBy(i => i));
		Assert.Equal(new[] { father, child }, people.GetDescendantsByRootPersonId(father).OrderBy(i => i));
		Assert.Equal(new[] { child }, people.GetAllDescendants(mother));
		// A root without parents still brings its own children.
		Assert.Equal(new[] { father, child }, people.GetAncestorsDescendantsByRootPersonId(father).OrderBy(i => i));
		// Sex "1" is ordered before "0". Within the "1" group, the FullName descriptor puts Mary
		// Jones ahead of Ann Smith.
		Assert.Equal(new[] { (mother, "1"), (child, "1"), (father, "0") }, ((IPersonProviderExtended)people)
			.GetSortedListIDFamNamesAndSexByCustomSexOrder(new[] { "1", "0" }, new[] { new SortDescriptor("FullName", false) }).Select(p => (p.Item1, p.Item4)));
		// John has died and Mary was born more than 110 years ago.
		Assert.Equal(new[] { child }, people.GetIsLivingPersonIds());
		// A person with no family name is passed on as null, and the walk goes on.
		Person(m);
		var familyNames = new List<string>();
		people.ProcessPersonFamilyName(familyNames.Add, null);
		// The null from the unnamed person sorts first, and Smith appears twice, once for the
		// father and once for the child.
		Assert.Equal(new[] { null, "Jones", "Smith", "Smith" }, familyNames.OrderBy(n => n));
	}

	[Fact]
	public void PersonRowFollowsEditsAndRemovalsOfItsFacts()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		var facts = m.GetFactProvider();
		long id = Person(m, "Jean /de Vries/ Jr.", "F", 1950, 2000);
		var p = people.GetObject(id);
		Assert.Equal(("Jean", "de Vries", "Jr.", 1L), ((string)p["GivenName"], (string)p["FamilyName"], (string)p["NameSuffix"], Convert.ToInt64(p["Sex"])));

		// Edits the name, sex and birth facts in place. The birth edit also sets DateSort1, as the
		// Dated helper does when it creates one.
		foreach (var (type, column, value) in new[] { (1L, "Text", "Anna /Berg/"), (48L, "Text", "unknown"), (2L, "Date", "1951") })
		{
			var fact = facts.GetObjectByFilter("LinkID = ? AND FactTypeID = ?", id, type);
			fact[column] = value;
			if (type == 2) fact["DateSort1"] = SDNDate.Encode(1951, 1, 1, DateModifier.None);
			fact.Save();
		}
		// Removing the death fact clears DeathDate and leaves DeathDateYear at 9999, as the next
		// assertion shows.
		facts.GetObjectByFilter("LinkID = ? AND FactTypeID = 3", id).Remove();
		facts.Commit();

		p = people.GetObject(id);
		// Sex text "unknown" is stored as 2.
		Assert.Equal(("Anna Berg", "Berg, Anna", 2L, "1951", 1951L, null, 9999L),
			((string)p["FullName"], (string)p["FullNameReversed"], Convert.ToInt64(p["Sex"]), (string)p["BirthDate"],
				Convert.ToInt64(p["BirthDateYear"]), p["DeathDate"] as string, Convert.ToInt64(p["DeathDateYear"])));
		Assert.Contains(id, people.GetIsLivingPersonIds());
	}

	[Fact]
	public void QuickFindDuplicatesMatchesSameNameOrSoundAndNearBirthYear()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long john = Person(m, "John /Smith/", "M", 1900);
		long same = Person(m, "John /Smith/", "M", 1901);
		long sound = Person(m, "Jon /Smyth/", "M", 1900);
		Person(m, "John /Smith/", "M", 1903);
		Person(m, "John /Smith/", "F", 1900);

		// Only 1900 and 1901 are within the one-year delta. The 1903 birth is two years off, and
		// the woman differs in sex.
		Assert.Equal(new[] { $"{john}-{same}" }, Duplicates(m, false));
		// Soundex adds "Jon Smyth", pairing it with both Johns born in 1900 and 1901.
		Assert.Equal(new[] { $"{john}-{same}", $"{john}-{sound}", $"{same}-{sound}" }, Duplicates(m, true).OrderBy(s => s));

		// Another file without a password is compared with the open tree, not the tree with itself.
		long other;
		using (IDatabaseManager o = tree.Open("other.db"))
		{
			Person(o, "Ann /Lee/");
			other = Person(o, "John /Smith/", "M", 1901);
		}
		// The other file is closed before the search. Its 1901 John matches both open-tree Johns,
		// and each pair lists the open-tree ID first.
		Assert.Equal(new[] { $"{john}-{other}", $"{same}-{other}" }, Duplicates(m, false, tree.PathOf("other.db")).OrderBy(s => s));
	}

	[Fact]
	public void PeopleReadByChosenColumnsAndCreatedWithTheirDefaults()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		Person(m, "Ada /Lovelace/", "F");
		long bob = Person(m, "Bob /Brown/", "M");
		Assert.Equal("Bob Brown", people.GetObject(bob, "FullName")["FullName"]);
		var partial = people.GetObject(bob, "Sex", "ID");
		// FullName is still readable although only Sex and ID were asked for.
		Assert.Equal((bob, "Bob Brown"), (partial.ID, partial["FullName"]));

		var created = people.CreateAndReturnObjectWithData(D());
		// A person created without data gets sex 2, SyncVersion 0, a CreateDate and the UID that
		// was stored in its row.
		Assert.Equal((Sql(m, $"SELECT UID FROM Person WHERE ID = {created.ID}"), 2L, 0L, true),
			(created["UID"], Convert.ToInt64(created["Sex"]), Convert.ToInt64(created["SyncVersion"]), created["CreateDate"] is DateTime));
	}

	[Fact]
	public void AWalkOverPeopleGivesEachOnceWhileSomeAreEdited()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		for (int i = 0; i < 250; i++) people.CreateObjectWithData(D());
		people.Commit();
		var seen = new List<long>();
		foreach (var person in people.EnumerateAllObjects())
		{
			seen.Add(person.ID);
			// At the tenth row, rows the walk has not reached yet are edited, with row 20 edited
			// twice. The walk must still give IDs 1 to 250 once each and in order.
			if (seen.Count == 10)
			{
				Edit(people, 20, "FullName", "Ada");
				Edit(people, 20, "FullName", "Ada Lovelace");
				Edit(people, 30, "FullName", "Bob Brown");
			}
		}
		Assert.Equal(Enumerable.Range(1, 250).Select(i => (long)i), seen);
		Assert.Equal("Ada Lovelace", Sql(m, "SELECT FullName FROM Person WHERE ID = 20"));
	}
}
