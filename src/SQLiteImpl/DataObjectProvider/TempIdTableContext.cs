using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    /// <summary>
    /// A temporary table (column ID) holding the given ids, named prefix + a new GUID. It is
    /// written on creation and dropped by Dispose, both through the provider's ExecuteCommandSync.
    /// </summary>
    internal class TempIdTableContext : IDisposable
    {
        private readonly Action<Action<SQLiteConnection>> _executeCommandSync;

        public TempIdTableContext(Action<Action<SQLiteConnection>> executeCommandSync, string prefix, IEnumerable<long> ids)
        {
            _executeCommandSync = executeCommandSync;
            TableName = prefix + Guid.NewGuid().ToString("N");
            _executeCommandSync(conn =>
            {
                if (conn != null)
                    SQLiteHelpers.WriteListIntoTemporaryTable(conn, ids.ToList(), TableName, createIndex: true);
            });
        }

        public string TableName { get; }

        public void Dispose()
        {
            _executeCommandSync(conn =>
            {
                if (conn != null)
                    SQLiteHelpers.DeleteIDsTempTable(conn, TableName);
            });
        }
    }
}
