using System.Data.SQLite;
using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl;
using MyFamily.Shared;

namespace BackEnd.Tests;

/// <summary>
/// A folder of its own for each test, removed afterwards, and the tree database files in it.
/// </summary>
public sealed class TempTree : IDisposable
{
	public string Folder { get; } = Directory.CreateTempSubdirectory("backend-tests-").FullName;

	public string PathOf(string name) => Path.Combine(Folder, name);

	public SQLiteDatabaseManager Open(string name = "tree.db", string password = null, bool createNewIfAbsend = true) =>
		new SQLiteDatabaseManager(PathOf(name), password, createNewIfAbsend);

	public void Dispose()
	{
		foreach (var file in Directory.GetFiles(Folder))
			File.SetAttributes(file, FileAttributes.Normal);
		try { Directory.Delete(Folder, true); } catch (IOException) { }
	}
}

/// <summary>Shared ways to fill and read a tree in tests.</summary>
static class TreeData
{
	/// <summary>A dictionary from key/value pairs.</summary>
	public static Dictionary<string, object> D(params object[] kv)
	{
		var d = new Dictionary<string, object>();
		for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
		return d;
	}

	/// <summary>A committed fact of a person, or of the LinkTableID given in kv.</summary>
	public static long Fact(IDatabaseManager m, long link, long type, params object[] kv)
	{
		var facts = m.GetFactProvider();
		var data = D("LinkID", link, "LinkTableID", 5L, "FactTypeID", type);
		foreach (var pair in D(kv)) data[pair.Key] = pair.Value;
		long id = facts.CreateObjectWithData(data);
		facts.Commit();
		return id;
	}

	/// <summary>A fact dated in a year, sorted by DateSort1.</summary>
	public static long Dated(IDatabaseManager m, long person, long type, int year) =>
		Fact(m, person, type, "Date", year.ToString(), "DateSort1", SDNDate.Encode(year, 1, 1, DateModifier.None));

	/// <summary>A person with a name fact, and a sex, birth and death fact when given.</summary>
	public static long Person(IDatabaseManager m, string name = null, string sex = null, int birth = 0, int death = 0)
	{
		long id = m.GetPersonProvider().CreateObjectWithData(D());
		m.GetPersonProvider().Commit();
		if (name != null) Fact(m, id, 1L, "Text", name);
		if (sex != null) Fact(m, id, 48L, "Text", sex);
		if (birth != 0) Dated(m, id, 2L, birth);
		if (death != 0) Dated(m, id, 3L, death);
		return id;
	}

	/// <summary>Sets one column of a record and commits it.</summary>
	public static void Edit(IDataObjectProvider p, long id, string column, object value)
	{
		var o = p.GetObject(id);
		o[column] = value;
		o.Save();
		p.Commit();
	}

	public static void Rename(IDatabaseManager m, long person, string name) =>
		Edit(m.GetFactProvider(), m.GetFactProvider().GetObjectIDByFilter("LinkID = ? AND FactTypeID = 1", person), "Text", name);

	public static void Delete(IDataObjectProvider p, long id)
	{
		p.GetObject(id).Remove();
		p.Commit();
	}

	/// <summary>The first value a query returns, as text.</summary>
	public static string Sql(IDatabaseManager m, string sql)
	{
		string result = null;
		((SQLiteDatabaseManager)m).DatabaseQueue.ExecuteSync(c =>
		{
			using var cmd = new SQLiteCommand(sql, c);
			result = Convert.ToString(cmd.ExecuteScalar());
		});
		return result;
	}

	/// <summary>The same, on a database file the tree does not hold open.</summary>
	public static string Sql(string file, string sql)
	{
		using var conn = new SQLiteConnection("Data Source=" + file);
		conn.Open();
		using var cmd = new SQLiteCommand(sql, conn);
		return Convert.ToString(cmd.ExecuteScalar());
	}
}
