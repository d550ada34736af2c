namespace FTM.Data.DF.DataObjectProvider
{
	/// <summary>
	/// Maps a TableIndexes value to its SQLite table name by array position. The private
	/// constructor leaves only the static lookups.
	/// </summary>
	public class TableAndIndexAssociativity
	{
		private TableAndIndexAssociativity()
		{
		}

		/// <summary>
		///  индекс соответствует TableIndexes
		/// </summary>
		private readonly static string[] TablesNames = {
			       null,
			       "ChildRelationship",//1
			       "Fact",//2
			       "FactType",//3
			       "Note",//4
			       "Person",//5
			       "Place",//6
			       "Relationship",//7
			       "Setting",//8
			       "Task",//9
			       "MasterSource",//10
			       null, //11
				   "Repository", //12
				   "MediaFile", //13
			       "MediaLink", //14
				   null, //15  Note
				   "Source", //16
				   "SourceLink", //17
				   null, //18 URL
				   null, //19 Address
				   null, //20 EMail
				   "Publication", //21
				   "HistoryList", //22
				   "Deleted", //23
				   null, //24 national id
				   "WebLink", //25,
				   "Tag", //26,
				   "TagLink", //27,
				   null,//28
				   null,//29
				   "PersonExternal",//30
				   null //31,
				   ,
				   null, //32,
				   null, //33
				   null, null, null, null, null, null, null, null //34..41
			   };

		/// <summary>
		///  удобнее придерживаться enums для дальнейшего расширения
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public static string GetTableName(TableIndexes index)
		{
			// A null result means the index has no table of its own. Values outside 0..41 throw
			// IndexOutOfRangeException.
			return TablesNames[(int)index];
		}

		public static string GetTableName(int index)
		{
			return TablesNames[index];
		}

	}
}
