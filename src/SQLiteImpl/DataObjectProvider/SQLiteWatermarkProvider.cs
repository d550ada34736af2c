/*
 * Provides records of the Watermark table, giving new records the shared default watermark string
 * as their Name and looking up a watermark's Options text by name.
 */
using System.Collections.Generic;


namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    class SQLiteWatermarkProvider : SQLiteDataObjectProvider, FTM.Data.DF.DataObjectProvider.IWatermarkProvider
    {
        public SQLiteWatermarkProvider(ISQLiteDatabaseManager databaseManager) :
            base(databaseManager)
        { }

        public override string TableName => "Watermark";

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"Name", DefaultWatermarkName }
            };
        }

        public string DefaultWatermarkName => FTM.Shared.GlobalStrings.DefaultWatermark;

        public string GetWatermarkOptionsByName(string name)
        {
            // Returns null when no row has that name or its Options value is not a string.
            return GetObjectByFilter("Name = ?", name)?["Options"] as string;
        }
    }
}
