using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.SQLiteImpl;

namespace BackEnd.Tests;

public class MaintenanceTests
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
	static string Scalar(SQLiteDatabaseManager m, string sql)
	{
		string r = null;
		m.DatabaseQueue.ExecuteSync(c => { using var cmd = new SQLiteCommand(sql, c); r = Convert.ToString(cmd.ExecuteScalar()); });
		return r;
	}

	[Fact]
	public void Scratch()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		AddPerson(m, "Ada /Lovelace/");
		m.GetNoteProvider().CreateObjectWithData(new Dictionary<string, object> { { "LinkID", 1L }, { "LinkTableID", 5L }, { "NoteText", "n" } });
		m.Commit();
		foreach (var t in new[] { "Person", "Fact", "FactType", "Setting", "Tag", "Note" })
			Console.WriteLine(t + " " + Scalar(m, "SELECT count(*) FROM " + t));
		m.CleanDatabase();
		Console.WriteLine("--- cleaned");
		foreach (var t in new[] { "Person", "Fact", "FactType", "Setting", "Tag", "Note" })
			Console.WriteLine(t + " " + Scalar(m, "SELECT count(*) FROM " + t));
		Console.WriteLine("count " + m.GetPersonProvider().GetCount());
		try { AddPerson(m, "Bob /Smith/"); Console.WriteLine("added " + m.GetPersonProvider().GetObject(m.GetPersonProvider().GetCount() > 0 ? 1 : 0)?["FullName"]); } catch (Exception e) { Console.WriteLine(e); }
		Console.WriteLine("idx " + Scalar(m, "SELECT count(*) FROM sqlite_master WHERE type='index'"));
		m.DatabaseQueue.ExecuteSync(c => { foreach (var n in new[]{"IX_Person_FullName"}) {} });
		m.IndexTables();
		Console.WriteLine("idx2 " + Scalar(m, "SELECT count(*) FROM sqlite_master WHERE type='index'"));
	}
	[Fact]
	public void Scratch2()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		var macros = m.GetChangeMacroCommandProvider();
		long a = macros.CreateObjectWithData(new Dictionary<string, object> { { "Title", "a" } });
		long b = macros.CreateObjectWithData(new Dictionary<string, object> { { "Title", "b" } });
		macros.Commit();
		Scalar(m, $"INSERT INTO ChangeCommand(ChangeMacroCommandID, Title) VALUES ({a}, 'a1'), ({b}, 'b1')");
		macros.SetDeleted((int)a);
		Console.WriteLine(Scalar(m, "SELECT group_concat(Title) FROM ChangeMacroCommand") + " / " + Scalar(m, "SELECT group_concat(Title) FROM ChangeCommand"));
		m.CompactDatabase();
		Console.WriteLine(Scalar(m, "SELECT group_concat(Title) FROM ChangeMacroCommand") + " / " + Scalar(m, "SELECT group_concat(Title) FROM ChangeCommand"));
	}
}
