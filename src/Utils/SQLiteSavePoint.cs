/*
 * Wraps an SQLite SAVEPOINT under a GUID-based name so a block of statements can be kept or undone
 * through using. The constructor opens the savepoint, Commit releases it, and Dispose without a
 * prior Commit rolls it back and releases it. Savepoints nest, so one can open inside a
 * transaction or inside another savepoint.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    public class SQLiteSavePoint : IDisposable
    {
        SQLiteConnection _conn;
        string _name;
        bool _isReleased = false;
        
        public SQLiteSavePoint(SQLiteConnection conn)
        {
            _conn = conn;
            _name = Guid.NewGuid().ToString("N");

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "SAVEPOINT SP_" + _name;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// A repeated Commit is ignored because _isReleased is checked first, even after Dispose.
        /// Dispose without Commit makes a later Commit throw.
        /// </summary>
        public void Commit()
        {
            if (_isReleased)
                return;
            if (_disposedValue)
                throw new ObjectDisposedException("SQLiteSavePoint");

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = "RELEASE SP_" + _name;
                cmd.ExecuteNonQuery();
            }

            _isReleased = true;
        }

        private bool _disposedValue = false; // To detect redundant calls
        protected virtual void Dispose(bool disposing)
        {
            // Locking on this instance's own name string makes concurrent Dispose calls run the
            // rollback only once.
            lock (_name)
            {
                if (!_disposedValue)
                {
                    if (disposing)
                    {
                        if (!_isReleased)
                        {
                            using (var cmd = _conn.CreateCommand())
                            {
                                // ROLLBACK TO undoes the changes but leaves the savepoint on
                                // SQLite's stack, so RELEASE then removes it (and the transaction
                                // it opened outside one).
                                cmd.CommandText = "ROLLBACK TO SAVEPOINT SP_" + _name + "; RELEASE SP_" + _name;
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    _disposedValue = true;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
    public static class SQLiteSavePointExtension
    {
        public static SQLiteSavePoint CreateSavePoint(this SQLiteConnection conn)
        {
            return new SQLiteSavePoint(conn);
        }
    }
}
