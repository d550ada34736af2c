using System.Collections.Generic;
using FTM.Data.DF.DataObjectProvider;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// Provider for the WebLink table: one URL with a title, linked to an object by LinkID within
    /// the table given by LinkTableID.
    /// </summary>
    internal class SQLiteWebLinkProvider : SQLiteDataObjectProvider, IWebLinkProvider
    {
        public SQLiteWebLinkProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        {
            IsNeedUpdateLatestLocalChanges = true;
        }

        public override string TableName => "WebLink";

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"LinkID", 0},
                {"LinkTableID", 0},
                {"Url", ""},
                {"Title", ""}
            };
        }

        protected override bool IsNeedUpdateLatestLocalChanges { get; }
    }
}
