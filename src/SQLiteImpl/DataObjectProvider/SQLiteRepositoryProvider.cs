/*
 * Serves the SQLite Repository table through the shared data-object provider, defaulting Name to
 * an empty string for new rows and listing every repository ID.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using FTM.Data.DF.Utils;

using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    internal class SQLiteRepositoryProvider : SQLiteDataObjectProvider, IRepositoryProvider
    {
        public SQLiteRepositoryProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            IsNeedUpdateLatestLocalChanges = true;
        }

        public override string TableName
        {
            get { return "Repository"; }
        }

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"Name", ""},             
            };
        }

        protected override bool IsNeedUpdateLatestLocalChanges { get; }

        /// <summary>
        /// Never returns null: a null result from the ID query becomes an empty list.
        /// </summary>
        public IList<long> GetAllIDs()
        {
            var query = string.Format("SELECT ID FROM {0}", this.TableName);
            return GetObjectIDsByQuery(query) ?? new List<long>();
        }
    }
}
