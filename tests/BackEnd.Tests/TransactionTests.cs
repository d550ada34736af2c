using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using FTM.Data.DF.Utils;

namespace BackEnd.Tests;

public class TransactionTests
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

	static string Scalar(IDatabaseManager m, string sql)
	{
		string r = null;
		((SQLiteDatabaseManager)m).DatabaseQueue.ExecuteSync(c => { using var cmd = new SQLiteCommand(sql, c); r = Convert.ToString(cmd.ExecuteScalar()); });
		return r;
	}

	[Fact]
	public void Scratch2()
	{
		using var tree = new TempTree();
		using var m = tree.Open();
		Console.WriteLine("mode " + Scalar(m, "PRAGMA journal_mode"));
		using (m.EnableWalMode())
			Console.WriteLine("mode in " + Scalar(m, "PRAGMA journal_mode"));
		Console.WriteLine("mode after " + Scalar(m, "PRAGMA journal_mode"));
		var q = ((SQLiteDatabaseManager)m).DatabaseQueue;
		using (var t = m.BeginTransaction())
		{
			q.ExecuteSync(c =>
			{
				using (var sp = c.CreateSavePoint())
				{
					new SQLiteCommand("INSERT INTO Note(NoteText) VALUES('kept')", c).ExecuteNonQuery();
					sp.Commit();
				}
				using (var sp = c.CreateSavePoint())
					new SQLiteCommand("INSERT INTO Note(NoteText) VALUES('dropped')", c).ExecuteNonQuery();
			});
			t.Commit();
		}
		Console.WriteLine("notes " + Scalar(m, "SELECT group_concat(NoteText) FROM Note"));
		try
		{
			using (var t = m.BeginTransaction())
			{
				((ICheckedTransaction)t).EnableCheckForeignKeysBeforeCommit(true, (int)TableIndexes.Relationship);
				m.GetRelationshipProvider().CreateObjectWithData(new Dictionary<string, object> { { "Person1ID", 999L } });
				t.Commit();
			}
		}
		catch (Exception e) { Console.WriteLine("FK " + e.GetType() + " " + e.Message + " " + e.InnerException?.Message); }
		Console.WriteLine("rels " + Scalar(m, "SELECT count(*) FROM Relationship"));
		try
		{
			using (var t = m.BeginTransaction())
			{
				m.GetRelationshipProvider().CreateObjectWithData(new Dictionary<string, object> { { "Person1ID", 999L } });
				t.Commit();
			}
		}
		catch (Exception e) { Console.WriteLine("FK2 " + e.GetType() + " " + e.Message + " " + e.InnerException?.Message); }
		Console.WriteLine("rels " + Scalar(m, "SELECT count(*) FROM Relationship"));
	}

	[Fact]
	public void Scratch()
	{
		using var tree = new TempTree();
		using (var m = tree.Open())
		{
			using (var t = m.BeginTransaction())
			{
				AddPerson(m, "A /B/");
				t.Commit();
			}
			Console.WriteLine("after commit " + m.GetPersonProvider().GetCount());
			using (var t = m.BeginTransaction())
			{
				AddPerson(m, "C /D/");
				Console.WriteLine("inside " + m.GetPersonProvider().GetCount());
				t.Rollback();
			}
			Console.WriteLine("after rollback " + m.GetPersonProvider().GetCount());
		}
		using (var m = tree.Open(createNewIfAbsend: false))
			Console.WriteLine("reopened " + m.GetPersonProvider().GetCount());
	}
}
