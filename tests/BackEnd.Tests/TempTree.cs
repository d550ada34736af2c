using FTM.Data.DF;
using FTM.Data.DF.SQLiteImpl;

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
