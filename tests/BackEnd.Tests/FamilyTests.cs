/*
 * Tests how couples and children are stored in a temporary tree. A couple is a relationship row
 * that names two people, and a child is a child row that names a person and a relationship. Each
 * test builds rows through the providers, commits them, and then checks the lookups that join
 * these tables.
 */
using FTM.Data.DF;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class FamilyTests
{
	[Fact]
	public void CoupleWithMarriageAndTwoChildren()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		var rels = m.GetRelationshipProvider();
		var kids = m.GetChildProvider();
		long john = Person(m, "John /Smith/"), mary = Person(m, "Mary /Jones/");
		long bob = Person(m, "Bob /Smith/"), ann = Person(m, "Ann /Smith/");
		// GetPersonForRelationship returns Person1ID and Person2ID in that order, which is why
		// John comes before Mary in the first assertion.
		long rel = rels.CreateObjectWithData(D("Person1ID", john, "Person2ID", mary));
		Fact(m, rel, 4L, "LinkTableID", 7L, "Date", "1925");
		// Bob is inserted first with ChildOrder 2 and Ann second with ChildOrder 1, so the ORDER
		// BY ChildOrder query below must return Ann before Bob instead of insertion order.
		kids.CreateObjectWithData(D("PersonID", bob, "RelationshipID", rel, "ChildOrder", 2));
		kids.CreateObjectWithData(D("PersonID", ann, "RelationshipID", rel, "ChildOrder", 1));
		kids.Commit();
		// Only John gets a preferred relationship, and Mary's stays unset.
		Edit(people, john, "PreferredRelID", rel);

		Assert.Equal(new[] { john, mary }, rels.GetPersonForRelationship(rel));
		// The test expects the 1925 date of the fact on the relationship to be readable as
		// MarriageDate on Mary's own person row.
		Assert.Equal("1925", people.GetObject(mary)["MarriageDate"]);
		Assert.Equal(new[] { ann, bob }, kids.GetObjectsByFilter("RelationshipID = ? ORDER BY ChildOrder", rel).Select(c => (long)c["PersonID"]));
		// Only John has PreferredRelID set, so the result keyed by person id holds one entry, for
		// John.
		var preferred = rels.GetPreferredRelationships(new List<int> { (int)john, (int)mary });
		Assert.Equal((int)john, Assert.Single(preferred).Key);
		Assert.Equal(rel, preferred[(int)john]["ID"]);
		Assert.Equal(rel, Assert.Single(rels.GetReleatedRelationships(new List<int> { (int)mary }))["ID"]);
		// Ann is a child and not a partner, so only the two partners become keys. The keys are
		// sorted because the assertion does not rely on dictionary order.
		Assert.Equal(new[] { (int)john, (int)mary }, rels.GetPeopleRelationships(new List<int> { (int)john, (int)mary, (int)ann }).Keys.OrderBy(k => k));
		// No temp table whose name begins with TempIDs may be left over after the id-list queries
		// above.
		Assert.Equal("0", Sql(m, "SELECT count(*) FROM temp.sqlite_master WHERE name LIKE 'TempIDs%'"));
	}

	[Fact]
	public void PreferredChildRelationshipIsSetOnlyWhenNoneIs()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var kids = m.GetChildProvider();
		long child = Person(m);
		// Both relationships have no partners, and only the child rows tie them to the child.
		long birth = m.GetRelationshipProvider().CreateObjectWithData(D());
		long adoptive = m.GetRelationshipProvider().CreateObjectWithData(D());
		long c1 = kids.CreateObjectWithData(D("PersonID", child, "RelationshipID", birth));
		long c2 = kids.CreateObjectWithData(D("PersonID", child, "RelationshipID", adoptive));
		kids.Commit();

		// With no preferred child row yet, the call returns the ids of both of the child's rows.
		// They are sorted because the return order is not asserted.
		Assert.Equal(new[] { c1, c2 }, kids.SetPreferredChildRelationshipIfAbsent(child, c2).OrderBy(i => i));
		// Now that c2 is preferred, a second call changes nothing: it returns an empty list and c1
		// stays not preferred.
		Assert.Empty(kids.SetPreferredChildRelationshipIfAbsent(child, c1));
		Assert.Equal((0L, 1L), (Convert.ToInt64(kids.GetObject(c1)["Preferred"]), Convert.ToInt64(kids.GetObject(c2)["Preferred"])));
	}

	[Fact]
	public void FixRelationShipsDropsLinksToMissingPeopleAndEmptyFamilies()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		var rels = m.GetRelationshipProvider();
		var kids = m.GetChildProvider();
		long father = Person(m), mother = Person(m), child = Person(m);
		long family = rels.CreateObjectWithData(D("Person1ID", father, "Person2ID", mother));
		long empty = rels.CreateObjectWithData(D());
		long link = kids.CreateObjectWithData(D("PersonID", child, "RelationshipID", family));
		kids.Commit();
		// Removing the mother and the child leaves the family row and the child link pointing at
		// ids that no longer exist.
		people.GetObject(mother).Remove();
		people.GetObject(child).Remove();
		people.Commit();

		rels.FixRelationShips();

		// After the fix, the family keeps only the father, the child link to the removed child is
		// gone, and the partnerless relationship is deleted, so a lookup on it gives null.
		Assert.Equal(new[] { father }, rels.GetPersonForRelationship(family));
		Assert.False(kids.ContainsObject(link));
		Assert.False(rels.ContainsObject(empty));
		Assert.Null(rels.GetPersonForRelationship(empty));
	}
}
