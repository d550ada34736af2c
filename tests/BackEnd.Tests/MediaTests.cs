/*
 * Tests the media providers on a temporary tree folder against which relative file names resolve.
 * It covers media files and their links, bookmarks, original-file rows and the cloud media view
 * over them. It also covers the path and hash services for one file, owner names for links sorted
 * by owner, the linked-media counts kept on linked rows, and the image filter on counts and sorted
 * lists.
 */
using System.Security.Cryptography;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Data.DF.Utils.Media;
using FTM.Shared;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

public class MediaTests
{
	[Fact]
	public void MediaFileWithLinkBookmarkOriginalAndCloudRows()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		m.GetJournalProvider().StartJournaling(Guid.NewGuid());
		long person = Person(m);
		var files = m.GetMediaFileProvider();
		// A FileName starting with ~\ is relative to the tree folder, as the path test below
		// shows.
		long file = files.CreateObjectWithData(D("FileName", "~\\photo.jpg", "FileCaption", "Portrait"));
		m.GetMediaLinkProvider().CreateObjectWithData(D("MediaFileID", file, "LinkID", person, "LinkTableID", 5L));
		var bookmarks = m.GetMediaFileBookmarkProvider();
		long bookmark = bookmarks.CreateObjectWithData(D("MediaFileID", file));
		var originals = m.GetMediaFileOriginalProvider();
		long original = originals.CreateObjectWithData(D("MediaFileID", file, "FileHash", "abc"));
		originals.Commit();

		Assert.Equal(new[] { file }, files.GetMediaFilesLinkedToObject(person, 5).Select(o => o.ID));
		Assert.Equal(file, Convert.ToInt64(bookmarks.GetObject(bookmark)["MediaFileID"]));
		// With nothing on disk yet, the original is reported as not existing.
		Assert.Equal(new[] { (original, false) }, originals.GetAllMediaExistanceInfo(tree.Folder));
		// The original is looked up as photo(N).jpg, where N is the media file id; for id 1 that
		// is photo(1).jpg. Writing that file makes the original count as existing and not empty.
		File.WriteAllText(tree.PathOf($"photo({file}).jpg"), "original");
		Assert.Equal(new[] { original }, originals.GetAllExistingNotEmptyMediaIDs(tree.Folder));
		var cloud = m.GetCloudMediaProvider();
		// The cloud view has one row for the media file and one for the original, told apart by
		// TypeID. They are sorted by TypeID because the order is not asserted.
		Assert.Equal(new[] { (file, CloudMediaType.MediaFile), (original, CloudMediaType.MediaFileOriginal) },
			cloud.EnumerateAllObjects().Select(c => (c.MediaFileID, c.TypeID)).OrderBy(c => c.TypeID));
		// Original rows are listed by their own ID.
		long copy = originals.CreateObjectWithData(D("MediaFileID", file, "FileHash", "def"));
		// The copy points at the same media file, so it shares the photo(N).jpg written above and
		// is listed as existing too.
		Assert.Equal(new[] { original, copy }, cloud.GetAllExistedNotEmptyMediaIDs(tree.Folder, CloudMediaType.MediaFileOriginal, null));

		Edit(files, file, "FileCaption", "Wedding");
		Assert.Equal("Wedding", files.GetObject(file)["FileCaption"]);
		Delete(files, file);
		Assert.False(files.ContainsObject(file));
		// Deleting the media file also takes its row out of the cloud view.
		Assert.DoesNotContain(cloud.EnumerateAllObjects(), c => c.TypeID == CloudMediaType.MediaFile);
	}

	[Fact]
	public void HashAndPathServicesWorkOnARealFile()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		File.WriteAllText(tree.PathOf("photo.jpg"), "pixels");
		// The reference MD5 of the file content as lowercase hex, compared with the stored
		// FileHash below.
		string md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(tree.PathOf("photo.jpg"))));
		var files = m.GetMediaFileProvider();
		long file = files.CreateObjectWithData(D("FileName", "~\\photo.jpg"));
		// An absolute path outside the tree folder.
		long outside = files.CreateObjectWithData(D("FileName", "/elsewhere/scan.jpg"));
		var services = (IMediaServiceProvider)files;

		IMediaPathService path = services.GetPathService(file, tree.Folder);
		Assert.Equal(tree.PathOf("photo.jpg"), path.GetReadPath());
		Assert.Equal(tree.PathOf("photo.jpg"), path.GetWritePath());
		IMediaPathService outsidePath = services.GetPathService(outside, tree.Folder);
		// A file outside the tree is read from its own path but written into the tree folder under
		// its file name.
		Assert.Equal("/elsewhere/scan.jpg", outsidePath.GetReadPath());
		Assert.Equal(tree.PathOf("scan.jpg"), outsidePath.GetWritePath());
		Assert.Equal((tree.Folder, "scan.jpg"), outsidePath.GetWritePathFile());

		IMediaHashService hash = services.GetHashService(file, tree.Folder);
		// Hashing starts disabled: UpdateFileHash stores nothing and the enabled-change callback
		// returns null, so no row has a FileHash.
		Assert.False(hash.IsEnabled);
		hash.UpdateFileHash();
		Assert.Null(services.GetHashService(file, tree.Folder).OnIsEnabledRequirementsChanged());
		Assert.Empty(files.GetObjectsIDsByFilter("FileHash IS NOT NULL"));
		// Turning on TreeVaultIncludeMedia enables hashing, so the same service now stores the
		// file's MD5.
		new TreeVaultSettingsLight(m.GetSettingsProvider()).TreeVaultIncludeMedia = true;
		hash.UpdateFileHash();
		Assert.Equal(new[] { file }, files.GetObjectsIDsByFilter("FileHash = ?", md5));
		Assert.True(services.GetHashService(file, tree.Folder).IsEqual(tree.PathOf("photo.jpg")));

		// DisableCalculation leaves no row with a stored hash.
		hash.DisableCalculation();
		Assert.Empty(files.GetObjectsIDsByFilter("FileHash IS NOT NULL"));
		// After Postpone, a newly obtained service for the file reports hashing as enabled.
		hash.Postpone();
		Assert.True(services.GetHashService(file, tree.Folder).IsEnabled);
		// Once journaling is started, a hash is required for the file, and the enabled-change
		// callback returns the MD5 and stores it again.
		m.GetJournalProvider().StartJournaling(Guid.NewGuid());
		Assert.True(files.IsFileHashRequired(file));
		Assert.Equal(md5, services.GetHashService(file, tree.Folder).OnIsEnabledRequirementsChanged());
		Assert.Equal(new[] { file }, files.GetObjectsIDsByFilter("FileHash = ?", md5));
	}

	[Fact]
	public async Task LinksSortedByOwnerUseTheFormattingFunctions()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		var people = m.GetPersonProvider();
		long ada = people.CreateObjectWithData(D("GivenName", "Ada", "FamilyName", "Lovelace"));
		// Bob has no family name, so the couple is shown as Ada Lovelace & Bob.
		long bob = people.CreateObjectWithData(D("GivenName", "Bob"));
		long rel = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", ada, "Person2ID", bob));
		long birth = m.GetFactProvider().CreateObjectWithData(D("LinkID", ada, "LinkTableID", 5L, "FactTypeID", 2L));
		long ms = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Census"));
		long citation = m.GetSourceProvider().CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 3"));
		long file = m.GetMediaFileProvider().CreateObjectWithData(D("FileName", "~\\photo.jpg"));
		var links = m.GetMediaLinkProvider();
		// The links are created in an order that differs from the expected owner order, so the
		// result reflects the sort and not insertion.
		foreach (var (id, table) in new[] { (citation, 16L), (ms, 10L), (birth, 2L), (rel, 7L), (ada, 5L) })
			links.CreateObjectWithData(D("MediaFileID", file, "LinkID", id, "LinkTableID", table));
		links.Commit();

		using var sorted = await links.GetSortedByOwnerStringRepresentation(file, null, null, null, null, null);
		// Reads the OwnerName column of each sorted row by index; Count is cast because it is not
		// an int.
		var owners = Enumerable.Range(0, (int)sorted.Count).Select(i => sorted.GetColumnDataByIndex(i, "OwnerName"));
		// A person shows by full name, a couple joined by &, a fact as its person with the fact
		// type in parentheses, a master source by its title, and a citation as the title followed
		// by its page.
		Assert.Equal(new[] { "Ada Lovelace", "Ada Lovelace & Bob", "Ada Lovelace (Birth)", "Census", "Census p. 3" }, owners);
	}

	[Fact]
	public async Task MediaLinkedCountsFollowTheLinks()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long person = Person(m);
		long fact = m.GetFactProvider().CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "FactTypeID", 2L));
		long ms = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Census"));
		var sources = m.GetSourceProvider();
		long c1 = sources.CreateObjectWithData(D("MasterSourceID", ms));
		long c2 = sources.CreateObjectWithData(D("MasterSourceID", ms));
		long file = m.GetMediaFileProvider().CreateObjectWithData(D("FileName", "~\\photo.jpg"));
		var links = m.GetMediaLinkProvider();
		long toPerson = links.CreateObjectWithData(D("MediaFileID", file, "LinkID", person, "LinkTableID", 5L));
		// A second link from the same file to the same person. The person's count of 2 below shows
		// that each link counts, not each distinct file.
		links.CreateObjectWithData(D("MediaFileID", file, "LinkID", person, "LinkTableID", 5L));
		links.CreateObjectWithData(D("MediaFileID", file, "LinkID", fact, "LinkTableID", 2L));
		long toCitation = links.CreateObjectWithData(D("MediaFileID", file, "LinkID", c1, "LinkTableID", 16L));
		links.Commit();

		long Count(IDataObjectProvider p, long id) => Convert.ToInt64(p.GetObject(id)["MediaLinkedCounts"]);
		Assert.Equal(2, Count(m.GetPersonProvider(), person));
		Assert.Equal(1, Count(m.GetFactProvider(), fact));
		// Only c1 carries media, so it is the one citation of the master source returned.
		Assert.Equal(new[] { c1 }, m.GetMasterSourceProvider().GetAssociatedSourceObjectIDsWhichContainsMedia(file));

		// A file on a citation of the person's relationship is not among the person's media.
		long couple = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", person));
		long c3 = sources.CreateObjectWithData(D("MasterSourceID", ms));
		m.GetSourceLinkProvider().CreateObjectWithData(D("SourceID", c3, "LinkID", couple, "LinkTableID", 7L));
		var files = m.GetMediaFileProvider();
		links.CreateObjectWithData(D("MediaFileID", files.CreateObjectWithData(D("FileName", "~\\deed.jpg")), "LinkID", c3, "LinkTableID", 16L));
		m.GetRelationshipProvider().Commit();
		m.GetSourceLinkProvider().Commit();
		// All three person lookups give 1, the photo; the deed reached through the relationship's
		// citation is not counted.
		Assert.Equal(1, files.GetCountOfAllMediaLinkedToObject(person, 5, default));
		Assert.Equal(1, await links.GetCountOfAllMediaLinksLinkedToObject(person, 5, true));
		using (var all = await files.GetSortedAllMediaIDsLinkedToObject(new[] { new SortDescriptor("FileName", true) }, person, 5))
			Assert.Equal(1, all.Count);

		// Moving the citation link from c1 to c2 and removing one person link changes the stored
		// counts: c1 drops to 0, c2 rises to 1, and the person falls from 2 to 1.
		IDataObject link = links.GetObject(toCitation);
		link["LinkID"] = c2;
		link.Save();
		links.GetObject(toPerson).Remove();
		links.Commit();
		Assert.Equal((0L, 1L), (Count(sources, c1), Count(sources, c2)));
		Assert.Equal(1, Count(m.GetPersonProvider(), person));
	}

	[Fact]
	public async Task FilterNoneKeepsOnlyImagesAndAllKeepsEveryFile()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long person = Person(m);
		var files = m.GetMediaFileProvider();
		var links = m.GetMediaLinkProvider();
		foreach (string name in new[] { "~\\a.JPG", "~\\b.pdf" })
			links.CreateObjectWithData(D("MediaFileID", files.CreateObjectWithData(D("FileName", name)), "LinkID", person, "LinkTableID", 5L));
		// A third file with Type 1 and no link. GetSorted with All returns only 2 of the 3 files,
		// so this row is in neither sorted list.
		files.CreateObjectWithData(D("FileName", "Album.png", "Type", 1L));
		links.Commit();

		Assert.Equal(1, files.GetImagesCount());
		// Of the two linked files, None keeps one and All keeps both.
		Assert.Equal(1, await links.GetCount(person, 5, MediaFileFilter.None));
		Assert.Equal(2, await links.GetCount(person, 5, MediaFileFilter.All));
		var byName = new[] { new SortDescriptor("FileName", true) };
		using (var images = await files.GetSorted(byName, MediaFileFilter.None))
			Assert.Equal(1, images.Count);
		using (var all = await files.GetSorted(byName, MediaFileFilter.All))
			Assert.Equal(2, all.Count);
	}
}
