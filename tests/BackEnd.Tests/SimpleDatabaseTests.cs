using System.Data;
using FTM.Data.DF.SQLiteSimpleDB;
using FTM.Data.DF.Utils;
using FTM.Shared;

namespace BackEnd.Tests;

public class SimpleDatabaseTests
{
	[Fact]
	public void Scratch()
	{
		string id = "test_" + Guid.NewGuid().ToString("N"), file = id + ".db";
		Console.WriteLine(SimpleDBFactory.RegisterDatabase(id, file, SimpleDB.Location.Temp, "pw"));
		Console.WriteLine(SimpleDBFactory.RegisterDatabase(id, "x.db", SimpleDB.Location.Temp, null));
		var db = SimpleDBFactory.DatabaseWithId(id);
		Console.WriteLine(ReferenceEquals(db, SimpleDBFactory.DatabaseWithId(id)));
		db.CheckTableDescription("_persons", new[] { new SimpleDB.ColumnDesc("xref", "TEXT PRIMARY KEY"), new SimpleDB.ColumnDesc("gedcom", "TEXT") });
		db.Query("INSERT INTO _persons VALUES('I1', 'g1')");
		db.CheckTableDescription("_persons", new[] { new SimpleDB.ColumnDesc("xref", "TEXT PRIMARY KEY"), new SimpleDB.ColumnDesc("flags", "INTEGER") });
		db.Query("UPDATE _persons SET flags = 3");
		using (var r = db.QueryResponse("SELECT * FROM _persons"))
			foreach (IDataRecord row in r) Console.WriteLine(row["xref"] + " " + row["gedcom"] + " " + row["flags"]);
		SimpleDBFactory.DisposeDatabaseObject(id);
		string path = Path.Combine(FTM.Shared.Utils.GetAppUserSettingsRootPath(), "Temp", file);
		Console.WriteLine(path + " " + File.Exists(path));
		var db2 = SimpleDBFactory.DatabaseWithId(id);
		Console.WriteLine(!ReferenceEquals(db, db2));
		using (var r = db2.QueryResponse("SELECT count(*) FROM _persons"))
			foreach (IDataRecord row in r) Console.WriteLine("rows " + row[0]);
		SimpleDBFactory.DisposeDatabaseObject(id);
		File.Delete(path);

		using (var d = new SQLiteDictionary<int[]>())
		{
			d["a"] = new[] { 1, 2 };
			d.Add("b", new[] { 3 });
			d["a"] = new[] { 5 };
			Console.WriteLine(d.Count + " " + string.Join(",", d["a"]) + " " + d.ContainsKey("b") + " " + string.Join(",", d.Keys) + " " + string.Join(";", d.Select(kv => kv.Key + "=" + string.Join(",", kv.Value))));
			Console.WriteLine(d.Remove("b") + " " + d.Remove("b") + " " + d.TryGetValue("b", out _) + " " + d.Count);
		}
		string dp = Path.Combine(Path.GetTempPath(), id + ".dic");
		using (var d = new SQLiteDictionary<string>(dp, null)) { d["k"] = "v"; }
		Console.WriteLine("exists after dispose " + File.Exists(dp));
	}
}
