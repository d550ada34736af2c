using System.Data.SQLite;
using System.IO.Compression;
using FTM.Data.DF;
using FTM.Data.DF.SQLiteImpl;

namespace BackEnd.Tests;

public class CompareTests
{
	static long AddPerson(IDatabaseManager m, string name)
	{
		long id = m.GetPersonProvider().CreateObjectWithData(new Dictionary<string, object>());
		m.GetPersonProvider().Commit();
		m.GetFactProvider().CreateObjectWithData(new Dictionary<string, object>
			{ { "LinkID", id }, { "LinkTableID", 5L }, { "FactTypeID", 1L }, { "Text", name } });
		m.GetFactProvider().Commit();
		return id;
	}

	[Fact]
	public void Scratch()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		AddPerson(m, "Ada /Lovelace/");
		m.FullBackupTo(tree.PathOf("copy.db"));
		var r = m.CompareWithFile(tree.PathOf("copy.db"), null, null, null);
		Console.WriteLine("same: " + (r ?? "null"));
		using (var c = tree.Open("copy.db", createNewIfAbsend: false))
		{
			var f = c.GetFactProvider().GetObject(1);
			f["Text"] = "Ada /Byron/"; f.Save();
			c.GetFactProvider().Commit();
			AddPerson(c, "Charles /Babbage/");
		}
		using (var c = tree.Open("copy.db", createNewIfAbsend: false))
			Console.WriteLine("copy fact " + c.GetFactProvider().GetObject(1)["Text"] + " / " + c.GetPersonProvider().GetObject(1)["FullName"]);
		r = m.CompareWithFile(tree.PathOf("copy.db"), null, null, null);
		Console.WriteLine("diff: " + r);
		using (var gz = new GZipStream(File.OpenRead(r), CompressionMode.Decompress))
			Console.WriteLine(new StreamReader(gz).ReadToEnd());
		r = m.CompareWithFile(tree.PathOf("copy.db"), null, new[] { "Person" }, new[] { "FullName", "FullNameReversed", "GivenName", "FamilyName" });
		Console.WriteLine("diff2: " + r);
		using (var gz = new GZipStream(File.OpenRead(r), CompressionMode.Decompress))
			Console.WriteLine(new StreamReader(gz).ReadToEnd());
	}
}
