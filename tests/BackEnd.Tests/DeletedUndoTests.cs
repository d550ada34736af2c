/*
 * Tests the Deleted provider and the Undo provider. The Deleted provider records deletions with
 * item ID, table ID and delete date and can rebuild a display title. The Undo provider stores data
 * objects per table and ID and reads them back, newest first. AddAndDelete creates and deletes one
 * person, so a test can inspect the Deleted row it leaves.
 */
using FTM.Data.DF;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class DeletedUndoTests
{
	static long AddAndDelete(IDatabaseManager m)
	{
		long id = Person(m, "Ada /Lovelace/");
		Delete(m.GetPersonProvider(), id);
		return id;
	}

	[Fact]
	public void DeletedPersonIsListedWithTableDateAndName()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var before = DateTime.UtcNow.AddSeconds(-1);
		long id = AddAndDelete(m);

		var deleted = m.GetDeletedProvider();
		var listed = new List<(long, int)>();
		// The callback gets each matching deletion's item ID and table ID, and table 5 holds the
		// persons here.
		deleted.FilterAndProcessDeletes((item, table) => listed.Add((item, table)), "TableID = ?", 5);
		Assert.Equal(new[] { (id, 5) }, listed);
		var entry = deleted.GetObjectByFilter("ItemID = ? AND TableID = ?", id, 5);
		Assert.InRange((DateTime)entry["DeleteDate"], before, DateTime.UtcNow);
		// The title is rebuilt from the person's name, with the item ID passed as a string.
		Assert.Equal("Ada Lovelace", deleted.GetTitleFromDeletedItem(id.ToString(), 5));
	}

	[Fact]
	public void RemovingADeletedEntryTakesOnlyItsOwnDetail()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		// A note has no detail row, so the detail rows are numbered apart from the Deleted rows.
		Delete(m.GetNoteProvider(), m.GetNoteProvider().CreateObjectWithData(D("NoteText", "n")));
		long ada = AddAndDelete(m);
		long lyon = m.GetPlaceProvider().CreateObjectWithData(D("Name", "Lyon"));
		Delete(m.GetPlaceProvider(), lyon);

		var deleted = m.GetDeletedProvider();
		Delete(deleted, deleted.GetObjectIDByFilter("ItemID = ? AND TableID = 5", ada));
		// Deleting ada's Deleted row also removes her own detail, so her title is empty, while the
		// place keeps its detail and its title "Lyon".
		Assert.Equal(("", "Lyon"), (deleted.GetTitleFromDeletedItem(ada.ToString(), 5), deleted.GetTitleFromDeletedItem(lyon.ToString(), 6)));
	}

	[Fact]
	public void CustomDeleteDateHoldsUntilReset()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var custom = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
		m.GetDeletedProvider().SetCustomDefaultDateTimeForDeleteDate(custom);
		AddAndDelete(m);
		// Until the reset, delete dates take the custom value; after it, the current time is used
		// again.
		m.GetDeletedProvider().ResetCustomDefaultDateTimeForDeleteDate();
		AddAndDelete(m);

		var dates = m.GetDeletedProvider().EnumerateAllObjects().OrderBy(o => Convert.ToInt64(o["ID"])).Select(o => (DateTime)o["DeleteDate"]).ToList();
		Assert.Equal(custom, dates[0]);
		Assert.True(dates[1] > custom);
	}

	[Fact]
	public void UndoDataComesBackAndOnlyOnceWhenDeletedAfterRead()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var undo = m.GetUndoProvider();
		var older = D("ID", 7L, "Text", "old");
		var data = D("ID", 7L, "Text", "Ada", "When", new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc),
			"Guid", Guid.NewGuid(), "Bytes", new byte[] { 1, 2 }, "None", null);
		undo.SaveUndoDataObject(2, older);
		undo.SaveUndoDataObject(2, data);

		// Nothing was saved under table 3, so the result is null.
		Assert.Null(undo.ReadUndoDataObject(3, 7, false));
		// Values of several types, including null, a Guid and a byte array, come back equal.
		Assert.Equal(data, undo.ReadUndoDataObject(2, 7, false));
		// Reading without delete keeps the newest; reading with delete removes only it.
		Assert.Equal(data, undo.ReadUndoDataObject(2, 7, true));
		Assert.Equal(older, undo.ReadUndoDataObject(2, 7, true));
		Assert.Null(undo.ReadUndoDataObject(2, 7, true));
	}
}
