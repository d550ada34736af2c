/*
 * Tests the contact, contact-detail, AWNode, external-ID and search-hint providers on a temporary
 * tree. Most tests create rows with CreateObjectWithData and Commit, then check each provider's
 * query helpers: linked people, invitation status changes, hidden guests, thumbnails, node
 * parents, external IDs per provider, and accepted or ignored matches. One test holds an SQLite
 * write lock from a second connection to show that a saved edit blocked at commit is written by a
 * later Commit.
 */
using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class ContactHintTests
{
	[Fact]
	public void ContactsWithTheirDetails()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long person = Person(m);
		var details = m.GetContactDetailProvider();
		var contacts = m.GetContactProvider();
		long d1 = details.CreateObjectWithData(D("GivenName", "Ada", "PersonID", person, "GuestID", "g1", "Thumbnail", new byte[] { 1 }));
		long d2 = details.CreateObjectWithData(D("GivenName", "Lone"));
		details.Commit();
		long c1 = contacts.CreateObjectWithData(D("InvitationSource", "ada@x.org", "Status", 1, "ContactDetailID", d1, "GuestID", "g1"));
		contacts.Commit();

		Assert.Equal("ada@x.org", contacts.GetObject(c1)["InvitationSource"]);
		Assert.Equal(new[] { person }, contacts.GetPersonIDs());
		Assert.Equal(1, contacts.InvitedGuestCount());
		// Contact IDs are grouped by GuestID, and group g1 holds c1.
		Assert.Equal(new[] { c1 }, contacts.GetGroupsAndIDs(null)["g1"]);
		// Only c1 points at d1 through ContactDetailID, so d2 is the only detail without a source;
		// after c1 is deleted, both are.
		Assert.Equal(new[] { d2 }, details.GetIDsWithoutSources());
		Assert.Equal(new[] { d1 }, details.GetContactIdsWithThumbnails());

		Edit(details, d1, "GivenName", "Augusta");
		Assert.Equal("Augusta", details.GetObject(d1)["GivenName"]);

		Delete(contacts, c1);
		Assert.False(contacts.ContainsInvitationSource("ada@x.org"));
		Assert.Equal(2, details.GetIDsWithoutSources().Count);
	}

	[Fact]
	public void InvitationStatusAndHiddenContacts()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var contacts = m.GetContactProvider();
		long shown = contacts.CreateObjectWithData(D("InvitationSource", "Ada@x.org", "InvitationSourceType", 1, "Status", 1, "GuestID", "g1", "AuthorID", "A"));
		long hidden = contacts.CreateObjectWithData(D("InvitationSource", "hid@x.org", "InvitationSourceType", 1, "Status", 1, "Hidden", 1));
		long notInvited = contacts.CreateObjectWithData(D("InvitationSource", "bob@x.org", "Status", 0, "Hidden", 1));
		contacts.Commit();

		// Only the hid@ row is both hidden and invited (Status 1), since bob's hidden row has
		// Status 0.
		Assert.Equal(new[] { "hid@x.org" }, contacts.GetHiddenInvitedGuestsSources(null));
		Assert.Empty(contacts.GetHiddenInvitedGuestsSources(2));
		// The invitation-source match ignores case.
		Assert.True(contacts.ContainsInvitationSource("ADA@X.ORG"));

		// Each row matching a listed email gets the given Status and InvitationSourceType.
		contacts.SetInvitedStatusForEmails(new[] { "bob@x.org" }, 1, 3);
		Assert.Equal(1L, contacts.GetObject(notInvited)["Status"].ToInt64());
		Assert.Equal(3L, contacts.GetObject(notInvited)["InvitationSourceType"].ToInt64());

		// The email matches case-insensitively, Status drops to 0 and AuthorID is cleared, but the
		// stored source text keeps its case; other contacts keep Status 1.
		contacts.StopSharingForEmail("ADA@x.org");
		var stopped = contacts.GetObject(shown);
		Assert.Equal(0L, stopped["Status"].ToInt64());
		Assert.True(stopped["AuthorID"] is null or DBNull);
		Assert.Equal("Ada@x.org", stopped["InvitationSource"]);
		Assert.Equal(1L, contacts.GetObject(hidden)["Status"].ToInt64());

		contacts.StopSharingAll();
		Assert.Empty(contacts.GetHiddenInvitedGuestsSources(null));
	}

	[Fact]
	public void AnEditThatMetABusyFileIsWrittenOnceLater()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var contacts = m.GetContactProvider();
		long id = contacts.CreateObjectWithData(D("InvitationSource", "ada@x.org", "Status", 0));
		contacts.Commit();
		var contact = contacts.GetObject(id);
		contact["Status"] = 1;
		contact.Save();
		// BEGIN IMMEDIATE on a second connection takes the write lock, so the Commit inside the
		// block cannot write and Status stays 0.
		using (var other = new SQLiteConnection("Data Source=" + tree.PathOf("tree.db")))
		using (var writeLock = new SQLiteCommand("BEGIN IMMEDIATE", other))
		{
			other.Open();
			writeLock.ExecuteNonQuery();
			contacts.Commit();
			Assert.Equal("0", Sql(m, "SELECT Status FROM Contact"));
		}
		// Once disposal releases the lock, this Commit writes the saved edit, and the later
		// StopSharingForEmail still takes Status back to 0.
		contacts.Commit();
		Assert.Equal("1", Sql(m, "SELECT Status FROM Contact"));
		contacts.StopSharingForEmail("ada@x.org");
		contacts.Commit();
		Assert.Equal("0", Sql(m, "SELECT Status FROM Contact"));
	}

	[Fact]
	public void AWNodesWithMedia()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var nodes = m.GetAWNodeProvider();
		var media = m.GetAWNodeMediaProvider();
		long root = nodes.CreateObjectWithData(D("ObjectType", "Root"));
		long page = nodes.CreateObjectWithData(D("ParentID", root, "ObjectType", "Page", "Payload", "{}"));
		nodes.Commit();
		long file = media.CreateObjectWithData(D("NodeID", page, "FileName", "p.png"));
		media.Commit();
		Assert.Equal(root, nodes.GetObject(page)["ParentID"].ToInt64());
		Assert.Equal("p.png", media.GetObject(file)["FileName"]);

		Edit(nodes, page, "Payload", "{\"a\":1}");
		Assert.Equal("{\"a\":1}", nodes.GetObject(page)["Payload"]);

		Delete(media, file);
		Assert.False(media.ContainsObject(file));
		// Deleting the media row leaves both nodes.
		Assert.Equal(2, nodes.GetCount());
		// These tables have no SyncVersion column.
		Assert.Equal((0L, 0L, 0L), (nodes.GetMaxSyncVersion(), media.GetMaxSyncVersion(), m.GetFindMyPastHintProvider().GetMaxSyncVersion()));
	}

	[Fact]
	public void ExternalPersonIds()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long p1 = Person(m), p2 = Person(m);
		var ext = m.GetPersonExternalProvider();
		long e1 = ext.CreateObjectWithData(D("PersonID", p1, "ProviderID", 3, "ExternalID", "X-1"));
		ext.CreateObjectWithData(D("PersonID", p2, "ProviderID", 4, "ExternalID", "Y-2"));
		// The lookup goes by provider and person, and p1 has no provider-4 row, so the result is
		// null.
		Assert.Equal("X-1", ext.GetExternalId(3, (int)p1));
		Assert.Null(ext.GetExternalId(4, (int)p1));

		Edit(ext, e1, "ExternalID", "X-9");
		Assert.Equal("X-9", ext.GetExternalId(3, (int)p1));

		// Flush(3) clears only provider 3's IDs, so p2's provider-4 ID remains.
		ext.Flush(3);
		Assert.Null(ext.GetExternalId(3, (int)p1));
		Assert.Equal("Y-2", ext.GetExternalId(4, (int)p2));
	}

	[Theory]
	[InlineData("FamilySearchMatches", "PersonID", "FSPersonID")]
	[InlineData("FindMyPastMatches", "ID", "FMP_PersonID")]
	public void HintsAcceptedAndIgnored(string table, string personColumn, string matchColumn)
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		// Both hint providers share ISearcheServiceHint; only the table and column names differ
		// between the InlineData rows.
		ISearcheServiceHint hints = table == "FindMyPastMatches" ? m.GetFindMyPastHintProvider() : m.GetFamilySearchHintProvider();
		string status(string match) => Sql(m, $"SELECT Status FROM {table} WHERE {personColumn} = 1 AND {matchColumn} = '{match}'");

		Assert.True(hints.AcceptMatchForPerson("M1", 1));
		Assert.True(hints.IgnoreMatchForPerson("M2", 1));
		Assert.True(hints.IgnoreMatchForPerson("M3", 2));
		// The stored Status is 2 for accepted and 1 for ignored.
		Assert.Equal(("2", "1"), (status("M1"), status("M2")));
		Assert.Equal(SearchServiceMatchStatusType.Accepted, hints.StatusForMatch("M1", 1));
		// Status is kept per person: person 2 has no row for M1, so the result is None.
		Assert.Equal(SearchServiceMatchStatusType.None, hints.StatusForMatch("M1", 2));
		Assert.Equal(new[] { "M1" }, hints.GetAcceptedListForPerson(1));
		Assert.Equal(new[] { "M2" }, hints.GetIgnoreListForPerson(1));

		// Ignoring an accepted match changes its status in place, so person 1 still has two
		// matches.
		Assert.True(hints.IgnoreMatchForPerson("M1", 1));
		Assert.Equal(SearchServiceMatchStatusType.Ignored, hints.StatusForMatch("M1", 1));
		Assert.Equal(2, hints.GetAllMatchesForPerson(1).Count);

		hints.RemoveMatchForPerson("M1", 1);
		Assert.Equal(new[] { "M2" }, hints.GetAllMatchesForPerson(1));
		// Only person 1's matches are removed, and person 2's ignored M3 remains.
		hints.RemoveMatchesForPerson(1);
		Assert.Empty(hints.GetAllMatchesForPerson(1));
		Assert.Single(hints.GetAllMatchesForPerson(2));
	}
}
