/*
 * Checks FullBackupTo: a finished backup writes a copy that includes edits still pending in
 * providers and reports progress that never goes down and ends at 100. A callback that returns
 * false, or a target folder that does not exist, leaves no file.
 */
using FTM.Data.DF;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class BackupTests
{
	[Fact]
	public void FullBackupCopiesTreeWithProgress()
	{
		using var tree = new TempTree();
		using (var m = tree.Open())
		{
			long ada = Person(m, "Ada /Lovelace/");
			// Left uncommitted in its provider: the backup commits it first.
			m.GetNoteProvider().CreateObjectWithData(D("LinkID", ada, "LinkTableID", 5L, "NoteText", "pending"));
			var stickyNotes = m.GetStickyNoteProvider();
			var sticky = stickyNotes.GetObject(stickyNotes.CreateObjectWithData(D("PersonID", ada, "Text", "old")));
			stickyNotes.Commit();
			// The sticky note is committed as "old", then edited and saved without a commit, so
			// reading "new" in the copy shows the backup also writes saved edits.
			sticky["Text"] = "new";
			sticky.Save();
			var progress = new List<int>();
			m.FullBackupTo(tree.PathOf("copy.db"), p => { progress.Add(p); return true; });
			Assert.Equal(100, progress.Last());
			Assert.Equal(progress.OrderBy(p => p), progress);
		}
		using IDatabaseManager copy = tree.Open("copy.db", createNewIfAbsend: false);
		Assert.Equal(1, copy.GetPersonProvider().GetCount());
		Assert.Equal("Ada Lovelace", copy.GetPersonProvider().GetObject(1)["FullName"]);
		Assert.Equal("pending", Sql(copy, "SELECT NoteText FROM Note"));
		Assert.Equal("new", Sql(copy, "SELECT Text FROM StickyNote"));
	}

	[Fact]
	public void CancelledOrMisdirectedBackupLeavesNoFile()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		Person(m, "Ada /Lovelace/");
		// The callback returns false once progress reaches 50, so the backup stops part way, and
		// the next line finds no file at the target.
		m.FullBackupTo(tree.PathOf("cancelled.db"), p => p < 50);
		Assert.False(File.Exists(tree.PathOf("cancelled.db")));
		Assert.Throws<DirectoryNotFoundException>(() => m.FullBackupTo(tree.PathOf("absent/copy.db")));
	}
}
