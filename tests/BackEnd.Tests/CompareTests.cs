/*
 * Tests CompareWithFile, which returns null when the other database matches and otherwise the path
 * of a gzip JSON report. Report turns that report into lines. TreeAndChangedCopy builds a tree and
 * an edited backup copy. The tests limit the comparison by table, leave columns out, switch
 * between file-name-only and full-path media comparison, and skip zero-char note text.
 */
using System.IO.Compression;
using FTM.Data.DF;
using Newtonsoft.Json.Linq;
using static BackEnd.Tests.TreeData;

namespace BackEnd.Tests;

#pragma warning disable CS0618 // CompareWithFile is marked obsolete
public class CompareTests
{
	/// <summary>Reads the gzip JSON report as "type table column id original|compared" lines, and deletes it.</summary>
	static List<string> Report(string path)
	{
		Assert.EndsWith(".json", path);
		string json;
		using (var gz = new GZipStream(File.OpenRead(path), CompressionMode.Decompress))
			json = new StreamReader(gz).ReadToEnd();
		File.Delete(path);
		// An added row has no column name, so its line has two spaces after the table and nothing
		// before the bar, as in "3 Person  2 |".
		return JArray.Parse(json).Select(r => $"{r["rt"]} {r["tn"]} {r["an"]} {r["rid"]} {r["lv"]}|{r["rv"]}").ToList();
	}

	/// <summary>A tree with Ada and a copy where she is renamed and Charles is added.</summary>
	static IDatabaseManager TreeAndChangedCopy(TempTree tree)
	{
		var m = tree.Open();
		Person(m, "Ada /Lovelace/");
		m.FullBackupTo(tree.PathOf("copy.db"));
		// A fresh full backup compares as identical, so null comes back instead of a report path.
		Assert.Null(m.CompareWithFile(tree.PathOf("copy.db"), null, null, null));
		using (var copy = tree.Open("copy.db", createNewIfAbsend: false))
		{
			// Renaming person 1 changes both the name fact's Text and the person's FullName, which
			// gives the two type-4 lines checked below.
			Rename(copy, 1, "Ada /Byron/");
			Person(copy, "Charles /Babbage/");
		}
		return m;
	}

	[Fact]
	public void ComparisonReportsChangedNameAndExtraPerson()
	{
		using var tree = new TempTree();
		using var m = TreeAndChangedCopy(tree);
		var report = Report(m.CompareWithFile(tree.PathOf("copy.db"), null, null, null));
		Assert.Contains("4 Fact Text 1 \"Ada /Lovelace/\"|\"Ada /Byron/\"", report);
		Assert.Contains("4 Person FullName 1 \"Ada Lovelace\"|\"Ada Byron\"", report);
		Assert.Contains(report, r => r.StartsWith("3 Person  2 |") && r.Contains("Charles Babbage"));
		Assert.Contains(report, r => r.StartsWith("3 Fact  2 |"));
	}

	[Fact]
	public void ComparisonHonoursTablesColumnsAndMediaFileNames()
	{
		using var tree = new TempTree();
		using var m = TreeAndChangedCopy(tree);
		var names = new[] { "GivenName", "FamilyName", "FullName", "FullNameReversed" };
		var report = Report(m.CompareWithFile(tree.PathOf("copy.db"), null, new[] { "Person" }, names));
		// With the four name columns left out, both name changes disappear, and only the added
		// person row (type 3) remains.
		Assert.Equal("3 Person  2 |", Assert.Single(report)[..13]);
		// With only the Note table compared, nothing differs and null is returned.
		Assert.Null(m.CompareWithFile(tree.PathOf("copy.db"), null, new[] { "Note" }, null));

		// Fixed dates: rows stamped a second apart would differ.
		Sql(m, "INSERT INTO MediaFile(ID, FileName, CreateDate, UpdateDate) VALUES(1, 'a/photo.jpg', 1, 1)");
		using (var copy = tree.Open("copy.db", createNewIfAbsend: false))
			Sql(copy, "INSERT INTO MediaFile(ID, FileName, CreateDate, UpdateDate) VALUES(1, 'b/photo.jpg', 1, 1)");
		string[] media = { "MediaFile" }, uid = { "UID" };
		// By default only the file-name part of FileName is compared, so the differing folders
		// count as equal; with the flag off, the full paths differ.
		Assert.Null(m.CompareWithFile(tree.PathOf("copy.db"), null, media, uid));
		Assert.Equal("4 MediaFile FileName 1 \"a/photo.jpg\"|\"b/photo.jpg\"",
			Assert.Single(Report(m.CompareWithFile(tree.PathOf("copy.db"), null, media, uid, compareOnlyFileNameOfMedia: false))));
	}

	[Fact]
	public void ComparisonReportsChangesFromNullAndSkipsOnlyNotesHoldingZeroChars()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		long ada = Person(m, "Ada /Lovelace/"), birth = Fact(m, ada, 2L);
		Sql(m, "INSERT INTO Note(ID, NoteText) VALUES(1, NULL), (2, CAST(x'610000' AS TEXT))");
		Sql(m, "CREATE TABLE Extra(ID INTEGER, V TEXT); INSERT INTO Extra VALUES(7, 'a')");
		m.FullBackupTo(tree.PathOf("copy.db"));
		using (var copy = tree.Open("copy.db", createNewIfAbsend: false))
		{
			// The copy's table has no ID column: its rows are paired by rowid.
			Sql(copy, "DROP TABLE Extra; CREATE TABLE Extra(V TEXT); INSERT INTO Extra VALUES('b')");
			Edit(copy.GetPersonProvider(), ada, "Title", "Dr");
			Edit(copy.GetFactProvider(), birth, "Date", "1850");
			Sql(copy, "UPDATE Note SET NoteText = 'new'");
		}
		var report = Report(m.CompareWithFile(tree.PathOf("copy.db"), null, new[] { "Person", "Fact", "Note", "Extra" }, null, noteTableSkipZeroTextContent: true));
		// Title and Date are NULL in the original and are printed as null on the left side.
		Assert.Contains($"4 Person Title {ada} null|\"Dr\"", report);
		Assert.Contains($"4 Fact Date {birth} null|\"1850\"", report);
		Assert.Contains("4 Note NoteText 1 null|\"new\"", report);
		// Row ID 1 of the original pairs with rowid 1 of the copy's Extra table.
		Assert.Contains("4 Extra V 1 \"a\"|\"b\"", report);
		// Note 1 (NULL to text) is still reported, but note 2 is left out under
		// noteTableSkipZeroTextContent.
		Assert.DoesNotContain(report, r => r.StartsWith("4 Note NoteText 2"));
	}
}
