using System.Collections.Generic;
using FTM.Data.DF;
using FTM.Data.DF.SQLiteImpl;

// Opens or creates the tree file named on the command line, adds a person with a name and a birth
// fact, commits, and prints the person as it is read back.
string path = args.Length > 0 ? args[0] : "tree.db";
using (IDatabaseManager manager = new SQLiteDatabaseManager(path, null))
{
	var people = manager.GetPersonProvider();
	var facts = manager.GetFactProvider();
	long personId = people.CreateObjectWithData(new Dictionary<string, object>());
	people.Commit();
	facts.CreateObjectWithData(new Dictionary<string, object>
	{
		{ "LinkID", personId }, { "LinkTableID", 5L }, { "FactTypeID", 1L }, { "Text", "Ada /Lovelace/" }
	});
	facts.CreateObjectWithData(new Dictionary<string, object>
	{
		{ "LinkID", personId }, { "LinkTableID", 5L }, { "FactTypeID", 2L }, { "Date", "10 Dec 1815" }
	});
	facts.Commit();

	var person = people.GetObject(personId);
	Console.WriteLine($"Person {personId}: {person["FullName"]}, born {person["BirthDate"]}; {people.GetCount()} people in {path}");
}
