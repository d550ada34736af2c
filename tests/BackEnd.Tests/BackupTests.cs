using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.SQLiteImpl;

namespace BackEnd.Tests;

public class BackupTests
{
	[Fact]
	public void Scratch()
	{
		using var tree = new TempTree();
		using (var m = tree.Open())
		{
			long id = m.GetPersonProvider().CreateObjectWithData(new Dictionary<string, object>());
			m.GetPersonProvider().Commit();
			m.GetFactProvider().CreateObjectWithData(new Dictionary<string, object>
				{ { "LinkID", id }, { "LinkTableID", 5L }, { "FactTypeID", 1L }, { "Text", "Ada /Lovelace/" } });
			var progress = new List<int>();
			m.FullBackupTo(tree.PathOf("copy.db"), p => { progress.Add(p); return true; });
			Console.WriteLine("progress " + string.Join(",", progress));
			m.FullBackupTo(tree.PathOf("copy2.db"), p => p < 50);
			Console.WriteLine("cancelled exists " + File.Exists(tree.PathOf("copy2.db")));
			m.FullBackupTo(tree.PathOf("copy3.db"));
			try { m.FullBackupTo(tree.PathOf("nodir/copy.db")); } catch (Exception e) { Console.WriteLine(e.GetType()); }
		}
		foreach (var n in new[] { "copy.db", "copy3.db" })
		using (var c = tree.Open(n, createNewIfAbsend: false))
		{
			var p = c.GetPersonProvider();
			Console.WriteLine(n + " count " + p.GetCount() + " " + p.GetObject(1)["FullName"]);
		}
	}
}
