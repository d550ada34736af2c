/*
 * Tests the smaller providers: notes, tasks with tag links, web links, the history list, sticky
 * notes, named settings and the tree-vault settings wrapper. It also covers the sync-version
 * counter in settings and the per-table update dates and maxima. Each test builds rows in a
 * temporary tree and checks lookups, edits and deletes, and some tests reopen the tree to see what
 * was kept.
 */
using FTM.Data.DF;
using FTM.Data.DF.Utils;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class NoteTaskSettingTests
{
	[Fact]
	public void NotesAreStoredFoundByCategoryChangedAndDeleted()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var notes = m.GetNoteProvider();
		// A one-second margin below the current UTC time for the range checks on the stored dates.
		var before = DateTime.UtcNow.AddSeconds(-1);
		long research = notes.CreateObjectWithData(D("LinkID", 1L, "LinkTableID", 5L, "NoteText", "see census", "Category", "Research"));
		long plain = notes.CreateObjectWithData(D("LinkID", 2L, "LinkTableID", 5L, "NoteText", "born at home"));
		notes.Commit();
		var created = notes.GetObject(research);
		Assert.InRange((DateTime)created["CreateDate"], before, DateTime.UtcNow);
		Assert.InRange((DateTime)created["ModifyDate"], before, DateTime.UtcNow);

		// The last argument sets the fallback. With false, a link with no note of that category
		// gives null; with true, a note without that category is returned.
		Assert.Equal(research, notes.GetFirstNoteWithCategory(1, 5, "Research", false).ID);
		Assert.Null(notes.GetFirstNoteWithCategory(2, 5, "Research", false));
		Assert.Equal(plain, notes.GetFirstNoteWithCategory(2, 5, "Research", true).ID);
		Edit(notes, plain, "NoteText", "born in London");
		// Spell-check info lists each note as an (id, text) tuple holding the current text.
		Assert.Contains(Tuple.Create(plain, "born in London"), notes.GetNoteInfoForSpellCheck());
		Delete(notes, research);
		Assert.Equal(1, notes.GetCount());
	}

	[Fact]
	public void TasksWithCategoriesAreStoredFoundChangedAndDeleted()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var tasks = m.GetTaskProvider();
		var categories = m.GetCategoryProvider();
		var categoryLinks = m.GetCategoryLinkProvider();
		long task = tasks.CreateObjectWithData(D("LinkID", 1L, "LinkTableID", 5L, "TaskText", "find census"));
		long other = tasks.CreateObjectWithData(D("TaskText", "visit archive"));
		long tag = categories.CreateObjectWithData(D("Name", "To do"));
		long link = categoryLinks.CreateObjectWithData(D("TagID", tag, "LinkID", task, "LinkTableID", 9L));
		categoryLinks.Commit();

		// User-made tags get ids above 100.
		Assert.True(tag > 100);
		Assert.Equal(new[] { task }, tasks.GetTaskIdsByTagId(tag));
		// Tag lookups take the linked object's id and the same link table id used in the category
		// link.
		Assert.Equal(new[] { tag }, categories.GetTagsLinkedToObject(task, 9).Select(o => o.ID));
		Assert.Equal(new[] { tag }, categories.GetUniqueNameSortedTagsLinkedToTable(9).Select(o => o.ID));
		Edit(tasks, other, "TaskText", "visit church");
		Assert.Contains(Tuple.Create(other, "visit church"), tasks.GetTaskInfoForSpellCheck());
		// Removing only the tag link empties the lookup by tag, while the task row itself remains
		// until it is deleted next.
		Delete(categoryLinks, link);
		Assert.Empty(tasks.GetTaskIdsByTagId(tag));
		Delete(tasks, task);
		Assert.False(tasks.ContainsObject(task));
	}

	[Fact]
	public void WebLinksAndHistoryListAreStoredChangedAndDeleted()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var webLinks = m.GetWebLinkProvider();
		long web = webLinks.CreateObjectWithData(D("LinkID", 1L, "LinkTableID", 5L, "Url", "https://example.org", "Title", "Home"));
		Edit(webLinks, web, "Url", "https://example.net");
		// After the edit, the row is found by its new Url.
		Assert.Equal(web, webLinks.GetObjectIDByFilter("Url = ?", "https://example.net"));
		Delete(webLinks, web);
		Assert.Equal(0, webLinks.GetCount());

		var history = m.GetHistoryListProvider();
		long first = history.CreateObjectWithData(D("ObjectID", 1L, "ActionTitle", "Edit"));
		long second = history.CreateObjectWithData(D("ObjectID", 1L, "ActionTitle", "Add"));
		history.Commit();
		// The first call removes first, the earlier item, and keeps second. Once both are gone the
		// call returns false.
		Assert.True(history.RemoveTopHistoryItem());
		Assert.Equal((false, true), (history.ContainsObject(first), history.ContainsObject(second)));
		Assert.True(history.RemoveTopHistoryItem());
		Assert.False(history.RemoveTopHistoryItem());
	}

	[Fact]
	public void StickyNotesAreStoredChangedAndDeleted()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var stickyNotes = m.GetStickyNoteProvider();
		// EnsureCreated makes the table before use; it is called again below to rebuild an
		// old-style table.
		stickyNotes.EnsureCreated();
		long note = stickyNotes.CreateObjectWithData(D("PersonID", 7L, "Text", "check dates", "CreatorEmail", "a@b.c"));
		long archived = stickyNotes.CreateObjectWithData(D("PersonID", 8L, "ProcessingStatus", 1L));
		stickyNotes.Commit();
		// With the first flag false, only person 7 is listed, not person 8, whose note has
		// ProcessingStatus 1. Once note 7 is flagged IsDeleted, the first flag true lists only 8.
		Assert.Equal(new long[] { 7 }, stickyNotes.GetStickyNotePersonIDs(false, false));
		Edit(stickyNotes, note, "IsDeleted", true);
		Assert.Equal(new long[] { 8 }, stickyNotes.GetStickyNotePersonIDs(true, false));
		Delete(stickyNotes, archived);
		// One row is left: note 7 stays even with IsDeleted set, while the archived note was
		// removed.
		Assert.Equal(1, stickyNotes.GetCount());
		// A note without a person is listed as person 0 when unassigned notes are asked for.
		stickyNotes.CreateObjectWithData(D("Text", "whose?"));
		stickyNotes.Commit();
		Assert.Equal(new long[] { 0 }, stickyNotes.GetStickyNotePersonIDs(false, true));

		// An older table built with a constraint is rebuilt keeping the author it has.
		Sql(m, "DROP TABLE StickyNote");
		Sql(m, "CREATE TABLE StickyNote (ID INTEGER, PersonID INTEGER, PersonName TEXT, NoteID INTEGER, Text TEXT, CreatorEmail TEXT, CreatorAlias TEXT, IsHint INTEGER, " +
			"ProcessingStatus INTEGER, IsLiked INTEGER, AuthorID TEXT, HasPendingChanges INTEGER, IsDeleted BOOLEAN, CreateDate DATETIME, CONSTRAINT PK PRIMARY KEY (ID))");
		// The old row has an AuthorID. AuthorPersonID, absent from this table, comes back empty
		// after the rebuild.
		Sql(m, "INSERT INTO StickyNote (ID, PersonID, AuthorID, IsDeleted) VALUES (1, 7, 'author-42', 0)");
		stickyNotes.EnsureCreated();
		Assert.Equal("author-42|", Sql(m, "SELECT AuthorID || '|' || IFNULL(AuthorPersonID, '') FROM StickyNote WHERE ID = 1"));
	}

	[Fact]
	public void SettingsAreReadByNameChangedRemovedAndKeptOnReopen()
	{
		using var tree = new TempTree();
		using (IDatabaseManager m = tree.Open())
		{
			var settings = m.GetSettingsProvider();
			settings.SetValue("Color", "red");
			// The second write replaces the first, and TryGetValue returns the latest value.
			settings.SetValue("Color", "blue");
			Assert.True(settings.TryGetValue("Color", out string color));
			Assert.Equal("blue", color);
			settings.SetValue("Gone", "x");
			settings.RemoveValue("Gone");
			Assert.False(settings.TryGetValue("Gone", out _));

			var treeVault = new TreeVaultSettingsLight(settings);
			int changed = 0;
			treeVault.TreeVaultChanged += () => changed++;
			treeVault.TreeVaultIncludeMedia = true;
			treeVault.TreeVaultIncludeMedia = true;
			treeVault.LastMachine = "desk";
			// Three writes raise TreeVaultChanged only once.
			Assert.Equal(1, changed);
		}
		// Reopened without creating a new file, so the values read here are the ones saved above.
		using (IDatabaseManager reopened = tree.Open(createNewIfAbsend: false))
		{
			var settings = reopened.GetSettingsProvider();
			Assert.True(settings.TryGetValue("Color", out string color));
			Assert.Equal("blue", color);
			// TreeVaultIncludeMedia is stored under the name TreeVaultSyncMedia as "1". After
			// reopening, TreeVaultMediaStartSyncing also reads true.
			Assert.True(settings.TryGetValue("TreeVaultSyncMedia", out string media));
			Assert.Equal("1", media);
			var treeVault = new TreeVaultSettingsLight(settings);
			Assert.Equal((true, true, "desk"), (treeVault.TreeVaultIncludeMedia, treeVault.TreeVaultMediaStartSyncing, treeVault.LastMachine));
		}
	}

	[Fact]
	public void SyncVersionUpdatesAreHeldWhileSuspendedAndChangesRaiseTheEvent()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var settings = m.GetSettingsProvider();
		long version = settings.GetSyncVersion();
		// Suspend calls nest. Starting from version v, v+5 is written: GetSyncVersion still gives
		// v and GetLatestSyncVersion gives v+5. After one resume it still gives v, and only the
		// second resume makes it v+5.
		settings.SuspendUpdateSyncVersion();
		settings.SuspendUpdateSyncVersion();
		settings.SetValue("SyncVersion", (version + 5).ToString());
		Assert.Equal((version, version + 5), (settings.GetSyncVersion(), settings.GetLatestSyncVersion()));
		settings.ResumeUpdateSyncVersion();
		Assert.Equal(version, settings.GetSyncVersion());
		settings.ResumeUpdateSyncVersion();
		Assert.Equal(version + 5, settings.GetSyncVersion());

		DateTime? changedAt = null;
		settings.LatestDateTimeLocalChanged += (_, e) => changedAt = e.Value;
		// Committing a row through another provider raises LatestDateTimeLocalChanged with a time
		// within a minute of UtcNow.
		m.GetWebLinkProvider().CreateObjectWithData(D("Url", "https://example.org"));
		m.GetWebLinkProvider().Commit();
		Assert.InRange(changedAt.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
	}

	[Fact]
	public void LastUpdateDateAndMaximaFollowTheTableAndQueuedEdits()
	{
		using var tree = new TempTree();
		var far = new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		using (IDatabaseManager m = tree.Open())
		{
			var notes = m.GetNoteProvider();
			// On an empty table, LastUpdateDate is the default DateTime, while GetMaxDateTime
			// returns the Unix epoch in UTC.
			Assert.Equal(default, notes.LastUpdateDate);
			Assert.Equal(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc), notes.GetMaxDateTime("UpdateDate"));
			long a = notes.CreateObjectWithData(D("NoteText", "a", "SyncVersion", 50L));
			// An insert stamps UpdateDate with the current time even though none was given, and
			// LastUpdateDate follows it.
			DateTime inserted = notes.GetMaxDateTime("UpdateDate");
			Assert.InRange(inserted, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
			Assert.Equal(inserted, notes.LastUpdateDate);
			// An explicit edit can set UpdateDate back to null, and the column then reads back
			// empty.
			Edit(notes, a, "UpdateDate", null);
			Assert.Equal("", Sql(m, $"SELECT UpdateDate FROM Note WHERE ID = {a}"));

			notes.CreateObjectWithData(D("NoteText", "b", "CreateDate", far));
			var queued = notes.GetObject(a);
			queued["CreateDate"] = far.AddYears(-1);
			queued.Save();
			// Row a's saved CreateDate of far minus one year is below row b's far, so the maximum
			// is far.
			Assert.Equal(far, notes.GetMaxDateTime("CreateDate"));
		}
		using (IDatabaseManager m = tree.Open())
		{
			var notes = m.GetNoteProvider();
			var queued = notes.GetObject(notes.GetObjectIDByFilter("NoteText = 'b'"));
			queued["SyncVersion"] = 3L;
			// Setting b's SyncVersion to 3 does not lower the maximum, which stays at 50 from row
			// a.
			queued.Save();
			Assert.Equal(50, notes.GetMaxSyncVersion());
		}
		using (IDatabaseManager m = tree.Open())
		{
			var notes = m.GetNoteProvider();
			long c = notes.CreateObjectWithData(D("NoteText", "c", "SyncVersion", 5L));
			// A row with SyncVersion 5 leaves the maximum at 50, and deleting that row leaves it
			// at 50 too.
			Assert.Equal(50, notes.GetMaxSyncVersion());
			Delete(notes, c);
			Assert.Equal(50, notes.GetMaxSyncVersion());
			// 5,000,000,000 is beyond the int range, and GetMaxSyncVersion returns it whole as a
			// long.
			notes.CreateObjectWithData(D("NoteText", "d", "SyncVersion", 5_000_000_000L));
			Assert.Equal(5_000_000_000L, notes.GetMaxSyncVersion());
		}
	}
}
