using FTM.Data.DF;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;

namespace BackEnd.Tests;

public class NoteTaskSettingTests
{
	static Dictionary<string, object> D(params object[] kv)
	{
		var d = new Dictionary<string, object>();
		for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
		return d;
	}

	[Fact]
	public void Scratch()
	{
		using var tree = new TempTree();
		using IDatabaseManager m = tree.Open();
		long person = m.GetPersonProvider().CreateObjectWithData(D());
		m.GetPersonProvider().Commit();
		var notes = m.GetNoteProvider();
		long n = notes.CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "NoteText", "hello", "Category", "Research"));
		notes.Commit();
		Console.WriteLine("note " + notes.GetObject(n)["CreateDate"] + " " + notes.GetFirstNoteWithCategory(person, 5, "Research", false)?.ID + " spell " + notes.GetNoteInfoForSpellCheck().Count);
		var tasks = m.GetTaskProvider();
		long t = tasks.CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "TaskText", "find census"));
		var cats = m.GetCategoryProvider();
		long tag = cats.CreateObjectWithData(D("Name", "ToDo"));
		var catLinks = m.GetCategoryLinkProvider();
		catLinks.CreateObjectWithData(D("TagID", tag, "LinkID", t, "LinkTableID", 9L));
		catLinks.Commit();
		Console.WriteLine($"tag {tag} tasks by tag " + string.Join(",", tasks.GetTaskIdsByTagId(tag)) + " tags " + cats.GetTagsLinkedToObject(t, 9).Count + " uniq " + cats.GetUniqueNameSortedTagsLinkedToTable(9).Count + " spell " + tasks.GetTaskInfoForSpellCheck().Count);
		var web = m.GetWebLinkProvider();
		long w = web.CreateObjectWithData(D("LinkID", person, "LinkTableID", 5L, "Url", "https://example.org", "Title", "ex"));
		web.Commit();
		Console.WriteLine("web " + web.GetObject(w)["Url"]);
		var hist = m.GetHistoryListProvider();
		long h1 = hist.CreateObjectWithData(D("ObjectID", person, "ActionTitle", "Edit"));
		long h2 = hist.CreateObjectWithData(D("ObjectID", person, "ActionTitle", "Add"));
		hist.Commit();
		Console.WriteLine("hist " + hist.RemoveTopHistoryItem() + " " + hist.ContainsObject(h1) + hist.ContainsObject(h2));
		var settings = m.GetSettingsProvider();
		settings.SetValue("Color", "red");
		settings.TryGetValue("Color", out string c); Console.WriteLine("setting " + c);
		settings.SetValue("Color", "blue");
		settings.TryGetValue("Color", out c); Console.WriteLine("setting " + c + " sync " + settings.GetSyncVersion());
		settings.RemoveValue("Color");
		Console.WriteLine("removed " + settings.TryGetValue("Color", out c));
		var tv = new TreeVaultSettingsLight(settings);
		tv.TreeVaultIncludeMedia = true;
		Console.WriteLine("tv " + tv.TreeVaultIncludeMedia + tv.TreeVaultMediaStartSyncing + " " + (settings.TryGetValue("TreeVaultSyncMedia", out c) ? c : "-"));
		var sticky = m.GetStickyNoteProvider();
		sticky.EnsureCreated();
		long s = sticky.CreateObjectWithData(D("PersonID", person));
		sticky.Commit();
		Console.WriteLine("sticky " + sticky.ContainsObject(s));
	}
}
