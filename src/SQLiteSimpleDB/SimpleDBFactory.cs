namespace FTM.Data.DF.SQLiteSimpleDB
{
    using System.Collections.Generic;

    /// <summary>
    /// Maps ids to database details, and keeps at most one shared SimpleDB per registered id.
    /// </summary>
    public static class SimpleDBFactory
    {
        private static Dictionary<string, DBInfo> _databaseById = new Dictionary<string, DBInfo>();

        internal class DBInfo
        {
            public string FileName;
            public string Pwd;
            public SimpleDB.Location Loc;
            public SimpleDB Database = null;
        }

        /// <summary>
        /// Register a database's details with an identifying string
        /// </summary>
        /// <param name="dbId">A string identifying a type of database (e.g. "FTM__ByFirstNameDB")</param>
        /// <param name="fileName">The relative path under the application's user settings folder where the database is (or will be) stored</param>
        /// <param name="loc">The folder location of the database</param>
        /// <param name="password">The password to use when connecting</param>
        /// <returns>True if registration was successful, False if the database ID was already registered</returns>
        public static bool RegisterDatabase(string dbId, string fileName, SimpleDB.Location loc, string password)
        {
            // The dictionary lock covers only registration and lookup. Work on a single entry
            // locks its DBInfo instead, so creating one database does not block the others.
            lock (_databaseById)
            {
                // The first registration wins. A later call with the same id leaves the stored
                // details unchanged.
                if (_databaseById.ContainsKey(dbId))
                    return false;

                DBInfo info = new DBInfo()
                {
                    FileName = fileName,
                    Loc = loc,
                    Pwd = password
                };

                _databaseById[dbId] = info;
            }
            return true;
        }

        /// <summary>
        /// Return a SimpleDB object for the database identified by id
        /// </summary>
        /// <param name="dbId">A string identifying the registered database</param>
        /// <returns>A SimpleDB object for the named database</returns>
        public static SimpleDB DatabaseWithId(string dbId)
        {
            DBInfo info = null;
            lock (_databaseById)
            {
                // An id that was never registered gives null.
                if (!_databaseById.TryGetValue(dbId, out info))
                {
                    return null;
                }
            }
            lock (info)
            {
                // Every caller gets the same instance until DisposeDatabaseObject. After that, the
                // next call creates a new one.
                if (info.Database == null)
                    info.Database = new SimpleDB(info.FileName, info.Loc, info.Pwd);
                return info.Database;
            }
        }

        /// <summary>
        /// Dispose of the SimpleDB object for the database identified by id
        /// </summary>
        /// <param name="dbId">A string identifying the registered database</param>
        public static void DisposeDatabaseObject(string dbId)
        {
            DBInfo info = null;
            lock (_databaseById)
            {
                if (!_databaseById.TryGetValue(dbId, out info))
                    return;
            }
            lock (info)
            {
                if (info.Database != null)
                {
                    // The registration stays, so DatabaseWithId can create a fresh object later.
                    // Anyone still holding the old instance gets null from its connection.
                    info.Database.Dispose();
                    info.Database = null;
                }
            }
        }
    }
}
