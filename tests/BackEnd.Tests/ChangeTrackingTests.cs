/*
 * Exercises edits made between StartTrackingDBChanges and StopTrackingDBChanges. With the macro
 * flag, a session becomes one macro command whose row commands are numbered in edit order and hold
 * JSON old and new values. The journal flag copies the tracked rows into the journal. The undo
 * history keeps a configured number of macro rows visible by marking extra rows Deleted.
 */
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider.Journal;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class ChangeTrackingTests
{
	[Fact]
	public void TrackedEditsBecomeAMacroCommandWithOneCommandPerChangedRow()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long old = Person(m);

		m.StartTrackingDBChanges();
		long ada = Person(m, "Ada /Lovelace/");
		Rename(m, ada, "Ada /King/");
		Delete(m.GetPersonProvider(), old);
		// As the next test also shows, false/true gives no journal copy but a macro command titled
		// and described by the last two arguments.
		m.StopTrackingDBChanges(false, true, "Rename", "Ada renamed");

		var macros = m.GetChangeMacroCommandProvider();
		Assert.Equal(1, macros.GetCount());
		var macro = macros.EnumerateAllObjects().Single();
		Assert.Equal(("Rename", "Ada renamed"), ((string)macro["Title"], (string)macro["Description"]));
		long fact = m.GetFactProvider().GetObjectIDByFilter("LinkID = ?", ada);
		var commands = m.GetChangeCommandProvider().GetCommandsForMacroCommand(Convert.ToInt64(macro["ID"]));
		// Person insert, fact insert, person name columns, fact edit, person name columns, person delete.
		Assert.Equal(new long[] { 5, 2, 5, 2, 5, 5 }, commands.Select(c => Convert.ToInt64(c["TableID"])));
		Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, commands.Select(c => Convert.ToInt64(c["OrderNumber"])));
		// An insert has an empty old-values object and a delete an empty new-values object, while
		// the fact edit stores only the ID and the changed Text column.
		Assert.Contains($"\"ID\":{ada},", (string)commands[0]["NewValues"]);
		Assert.Equal("{}", (string)commands[0]["OldValues"]);
		Assert.Equal(($"{{\"ID\":{fact},\"Text\":\"Ada /Lovelace/\"}}", $"{{\"ID\":{fact},\"Text\":\"Ada /King/\"}}"),
			((string)commands[3]["OldValues"], (string)commands[3]["NewValues"]));
		Assert.Contains("\"FullName\":\"Ada King\"", (string)commands[4]["NewValues"]);
		Assert.Equal("{}", (string)commands[5]["NewValues"]);
		Assert.Contains($"\"ID\":{old},", (string)commands[5]["OldValues"]);
		// A cancelled read closes its reader, so the next read of the same command works.
		var commandProvider = m.GetChangeCommandProvider();
		Assert.ThrowsAny<OperationCanceledException>(() => commandProvider.GetDetailedCommandIdentifiersByMacroCommandId(1, new CancellationToken(true)));
		// The second call returns an empty list instead of throwing, which shows the reader was
		// released.
		Assert.Empty(commandProvider.GetDetailedCommandIdentifiersByMacroCommandId(1, CancellationToken.None));
	}

	[Fact]
	public void JournalFlagCopiesTrackedRowsAndWithoutFlagsNothingIsRecorded()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var journal = m.GetJournalProvider();
		// Journaling starts at version "v1", so ChangesItemsFromVersion lists the changes made
		// after it.
		journal.StartJournaling(Guid.NewGuid(), "v1");
		// The name columns are set by SQL, not by a provider: only the copied tracked rows hold them.
		bool JournalHasName(string fullName) => journal.ChangesItemsFromVersion("v1", true).Any(r =>
			r.TableName == "Person" && r.OperationType == OperationType.Update && r.ValuesData.TryGetValue("FullName", out var n) && (string)n == fullName);

		m.StartTrackingDBChanges();
		Person(m, "Ada /Lovelace/");
		// Journal flag on and macro flag off: the name reaches the journal, but no macro command
		// is made.
		m.StopTrackingDBChanges(true, false, null, null);
		Assert.True(JournalHasName("Ada Lovelace"));
		Assert.Equal(0, m.GetChangeMacroCommandProvider().GetCount());

		m.StartTrackingDBChanges();
		Person(m, "Bob /Brown/");
		// With both flags off, the session leaves nothing in the journal.
		m.StopTrackingDBChanges(false, false, "t", "d");
		Assert.False(JournalHasName("Bob Brown"));

		// Edits after Stop are not tracked, so a later empty session makes no macro command.
		Person(m, "Cy /Gray/");
		m.StartTrackingDBChanges();
		m.StopTrackingDBChanges(false, true, "t", "d");
		Assert.Equal((0L, 0L), (m.GetChangeMacroCommandProvider().GetCount(), m.GetChangeCommandProvider().GetCount()));
	}

	[Fact]
	public void UndoHistoryKeepsItsMaximumOfVisibleCommands()
	{
		using var tree = new TempTree();
		// Counts macro rows whose Deleted is not 1, which includes rows where it is NULL.
		string Visible(IDatabaseManager m) => Sql(m, "SELECT count(*) FROM ChangeMacroCommand WHERE Deleted IS NOT 1");
		using (IDatabaseManager m = tree.Open())
		{
			// The cap of 3 comes from settings, so the five creates below leave only three rows
			// visible.
			m.GetSettingsProvider().SetValue("ChangeMacroCommandMaxCount", "3");
			var macros = m.GetChangeMacroCommandProvider();
			for (int i = 0; i < 5; i++) macros.CreateObjectWithData(D("Title", "t"));
			Assert.Equal("3", Visible(m));
			macros.DeleteEmpty(null, null, CancellationToken.None);
			macros.CreateObjectWithData(D("Title", "t"));
			macros.CreateObjectWithData(D("Title", "t"));
			Assert.Equal("3", Visible(m));
			// Soft-deleting one visible row leaves two, and the next create brings the count back
			// to three.
			Assert.True(macros.SetDeleted((int)macros.GetObjectIDByFilter("Deleted IS NOT 1")));
			macros.CreateObjectWithData(D("Title", "t"));
			Assert.Equal("3", Visible(m));
		}
		// Reopened with 3 visible and 3 soft-deleted rows.
		using (IDatabaseManager m = tree.Open())
		{
			// The cap is read again from stored settings after reopening, so a create still keeps
			// three rows visible.
			m.GetChangeMacroCommandProvider().CreateObjectWithData(D("Title", "t"));
			Assert.Equal("3", Visible(m));
		}
	}
}
