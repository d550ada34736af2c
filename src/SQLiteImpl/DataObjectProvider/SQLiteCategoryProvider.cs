using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.Utils;
using System.Runtime.CompilerServices;


namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
	class SQLiteCategoryProvider:SQLiteDataObjectProvider, ICategoryProvider
	{
        /// <summary>
        /// TagID 29 (My Family Instance) was defined as lowest possible ID for a user defined Tag. 
        /// When TagID 30 (heirloom) was created, this translation became invalid.
        /// Dirty solution to define the lowest possible ID as 100. 
        /// Instead of a global variable, data type dependencies are possible from Category to SQLiteCategory
        /// </summary>
        const long FirstUserTagID = 100;
        public SQLiteCategoryProvider(ISQLiteDatabaseManager databaseManager):base(databaseManager){}
        
        public override string TableName
		{
			get {return "Tag";}
		}

		protected override IDictionary<string, object> DefaultValues()
		{
			return new Dictionary<string, object>
			{
				{"Name", string.Empty},
				{"IsSystem", 0},
				{"Emphasize", 0}
			};
		}

        /// <summary>
        /// Both providers are committed first, so the query also sees pending tags and links.
        /// Returns the tags linked to objectID within table objectLinkTableID, or an empty result
        /// when there are none.
        /// </summary>
        public IList<IDataObject> GetTagsLinkedToObject(long objectID, long objectLinkTableID)
        {
            Commit();
            DatabaseManager.CategoryLinkProvider.Commit();
            string query = "SELECT t.* FROM TagLink tl JOIN Tag t ON tl.TagID = t.ID WHERE tl.LinkID = ? AND tl.LinkTableID = ?";
            return GetObjectsByQuery(query, objectID, objectLinkTableID);
        }

        /// <summary>
        /// In MFM we don't check that for same Tag.ID the Tag Name is matched.
        /// Thus we can have for example TAGLink(TagID=100, Name="Tag 1", LinkID=10, LinkTableID=9) and TAGLink(TagID=100, Name="Tag 2", LinkID=11, LinkTableID=8) in the same relational DB.
        /// (TagLink is all the links between a tag and a thing)
        /// LinkTableID-8 is FamTab
        /// LinkTableID-9 is PersonTab
        /// LinkID - the ID of the required object (for example PersonID)
        /// 
        /// This function selects the unique sorted Tags - in the above case ("Name" must be the same!), for the specified LinkTableID (tableID) (FamTab for "FAMILY STORY", PersonTab for PERSON INDEX etc)
        /// </summary>
        public IList<IDataObject> GetUniqueNameSortedTagsLinkedToTable(int tableId)
        {
            Commit();
            DatabaseManager.CategoryLinkProvider.Commit();
            // DISTINCT compares every Tag column, ID included. A tag with several links therefore
            // appears once, while tags with different IDs stay separate even if their names match.
            string query = "SELECT DISTINCT t.* FROM TagLink tl JOIN Tag t ON tl.TagID = t.ID WHERE tl.LinkTableID=? ORDER by t.Name ASC";
            return GetObjectsByQuery(query, tableId);
        }

        /// <summary>
        /// New IDs start above both the current maximum and FirstUserTagID. For example, MaxID 42
        /// gives 101 as the next free ID, and MaxID 250 gives 251.
        /// </summary>
        public override void UseCustomObjectIDManagment()
        {
            this._currentFreeID = Math.Max(this.MaxID, FirstUserTagID) + 1;
        }
    }
}
