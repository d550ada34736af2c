/*
 * Supplies the fact type table name, the default column values for new rows, and a lower bound on
 * the auto-increment ID to the shared SQLite provider base class.
 */
using FTM.Data.DF.DataObjectProvider;
using FTM.Data.DF.SQLiteImpl.DataObjectProvider;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// FactType SQLite Data provider.
    /// </summary>
    internal class SQLiteFactTypeProvider : SQLiteDataObjectProvider, IFactTypeProvider
    {
        /// <summary>
        /// Floor that UseCustomObjectIDManagment applies to MaxAutoIncrementID.
        /// </summary>
        private const long FirstUserFactID = 1000;    

        public SQLiteFactTypeProvider(ISQLiteDatabaseManager databaseManager)
            : base(databaseManager)
        { 
        }

        public override string TableName
        {
            get
            {
                return "FactType";
            }
        }

        protected override IDictionary<string, object> DefaultValues()
        {
            return new Dictionary<string, object>
            {
                {"Name", ""},
                {"ShortName", ""},
                {"Abbreviation", ""},
                {"FactClass", 0},
                {"Tag", ""},
                {"FactCategory", 0}
            };
        }

        public override void UseCustomObjectIDManagment()
        {
            // This only raises the counter and never lowers it. A counter of 5 becomes 1000, while
            // a counter of 1500 stays at 1500.
            if (MaxAutoIncrementID < FirstUserFactID)
                MaxAutoIncrementID = FirstUserFactID;
        }
    }    
}
