/*
 * Gives access to the TagLink table, whose rows join a tag to a row in another table through
 * TagID, LinkID and LinkTableID. Its constraint step commits the category provider's pending tags
 * first, and new rows default all three columns to 0.
 */
using System.Collections.Generic;
using System.Data.SQLite;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using System.Runtime.CompilerServices;


namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
	class SQLiteCategoryLinkProvider:SQLiteDataObjectProvider, ICategoryLinkProvider
	{
		public SQLiteCategoryLinkProvider(ISQLiteDatabaseManager databaseManager):base(databaseManager){}

		public override string TableName
		{
			get {return "TagLink";}
		}


		protected override void CommitConstraints()
		{
			this.DatabaseManager.CategoryProvider.Commit();
		}

		protected override IDictionary<string, object> DefaultValues()
		{
			return new Dictionary<string, object>
			{
				{"TagID", 0},
				{"LinkID", 0},
				{"LinkTableID", 0}
			};
		}
	}
}
