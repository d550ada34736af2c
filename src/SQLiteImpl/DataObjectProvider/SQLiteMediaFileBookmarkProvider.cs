/*
 * Provides the MediaFileBookmark table name and the default values for new rows. All reads and
 * writes are inherited from the shared SQLite provider base.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System.Collections.Generic;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// MediaFileBookmark SQLite Data provider.
    /// </summary>
    internal class SQLiteMediaFileBookmarkProvider : SQLiteDataObjectProvider, IMediaFileBookmarkProvider
    {
        public SQLiteMediaFileBookmarkProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {   }

        public override string TableName
        {
            get
            {
                return "MediaFileBookmark";
            }
        }

        /// <summary>
        /// A new bookmark row starts with MediaFileID set to 0 unless a value is supplied.
        /// </summary>
        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"MediaFileID", 0}
            };
        }
    }
}
