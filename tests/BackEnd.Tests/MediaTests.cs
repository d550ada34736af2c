using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Data.DF.Utils.Media;
using FTM.Data.DF.SQLiteImpl.DataObjects;
using FTM.Shared;
using MyFamily.Shared;

namespace BackEnd.Tests;

public class MediaTests
{
	static Dictionary<string, object> D(params object[] kv)
	{
		var d = new Dictionary<string, object>();
		for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
		return d;
	}

	[Fact]
	public async Task Scratch()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		File.WriteAllText(tree.PathOf("photo.jpg"), "pixels");
		var people = m.GetPersonProvider();
		long person = people.CreateObjectWithData(D());
		people.Commit();
		m.GetFactProvider().CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "FactTypeID", 1L, "Text", "Ada /Lovelace/"));
		m.GetFactProvider().Commit();
		var files = m.GetMediaFileProvider();
		long file = files.CreateObjectWithData(D("FileName", "~\\photo.jpg", "FileCaption", "Portrait"));
		long doc = files.CreateObjectWithData(D("FileName", "~\\letter.pdf"));
		var links = m.GetMediaLinkProvider();
		links.CreateObjectWithData(D("MediaFileID", file, "LinkID", person, "LinkTableID", 5L));
		links.CreateObjectWithData(D("MediaFileID", doc, "LinkID", person, "LinkTableID", 5L));
		links.Commit();
		Console.WriteLine("person mlc " + people.GetObject(person)["MediaLinkedCounts"]);
		Console.WriteLine("linked " + files.GetMediaFilesIdsLinkedToObject(person, 5, false).Count);
		Console.WriteLine("count None " + await links.GetCount(person, 5) + " All " + await links.GetCount(person, 5, MediaFileFilter.All));
		Console.WriteLine("images " + files.GetImagesCount());
		var bm = m.GetMediaFileBookmarkProvider();
		long b = bm.CreateObjectWithData(D("MediaFileID", file));
		bm.Commit();
		Console.WriteLine("bm " + bm.GetObject(b)["MediaFileID"]);
		var services = (IMediaServiceProvider)files;
		var path = services.GetPathService(file, tree.Folder);
		Console.WriteLine("read " + path.GetReadPath() + " write " + path.GetWritePath());
		var hash = services.GetHashService(file, tree.Folder);
		Console.WriteLine("enabled " + hash.IsEnabled + " calc " + hash.CalculateFileHash());
		hash.EnableCalculation();
		files.Commit();
		Console.WriteLine("stored " + files.GetObject(file)["FileHash"]);
		var orig = m.GetMediaFileOriginalProvider();
		long o = orig.CreateObjectWithData(D("MediaFileID", file, "FileHash", "abc"));
		orig.Commit();
		Console.WriteLine("orig uids " + orig.GetAllUids().Count + " exist " + string.Join(",", orig.GetAllMediaExistanceInfo(tree.Folder)));
		long ms = m.GetMasterSourceProvider().CreateObjectWithData(D("Title", "Census"));
		long src = m.GetSourceProvider().CreateObjectWithData(D("MasterSourceID", ms, "PageNumber", "p. 3"));
		long p2 = people.CreateObjectWithData(D("FullName", "Bob B"));
		long rel = m.GetRelationshipProvider().CreateObjectWithData(D("Person1ID", person, "Person2ID", p2));
		links.CreateObjectWithData(D("MediaFileID", file, "LinkID", ms, "LinkTableID", 10L));
		links.CreateObjectWithData(D("MediaFileID", file, "LinkID", src, "LinkTableID", 16L));
		links.CreateObjectWithData(D("MediaFileID", file, "LinkID", rel, "LinkTableID", 7L));
		links.Commit();
		Console.WriteLine("src mlc " + m.GetSourceProvider().GetObject(src)["MediaLinkedCounts"] + " assoc " + string.Join(",", m.GetMasterSourceProvider().GetAssociatedSourceObjectIDsWhichContainsMedia(file)));
		using var sorted = await links.GetSortedByOwnerStringRepresentation(file, null, null, null, null, null);
		for (int i = 0; i < sorted.Count; i++) Console.WriteLine("sorted " + sorted.GetColumnDataByIndex(i, "OwnerName"));
		Console.WriteLine("journal " + m.GetJournalProvider().IsJournalExist());
		m.GetJournalProvider().StartJournaling(Guid.NewGuid());
		var cm = m.GetCloudMediaProvider();
		long f3 = files.CreateObjectWithData(D("FileName", "~\\x.png"));
		files.Commit();
		orig.CreateObjectWithData(D("MediaFileID", f3)); orig.Commit();
		foreach (var c in cm.EnumerateAllObjects()) Console.WriteLine($"cloud {c.MediaFileID} {c.TypeID} {c.State}");
		Console.WriteLine("cloud " + cm.EnumerateAllObjects().Count());
	}
}
