/*
 * Reads column i as a Guid, and falls back to a newly generated Guid when the stored value is not
 * a Guid or when reading it throws.
 */
using System;
using System.Data.SQLite;

namespace FTM.Data.DF.Utils
{
    public static class SQLiteReaderExtension
    {
        public static Guid GetGuidOrCreateNew(this SQLiteDataReader dataReader, int i)
        {
            try
            {
                var val = dataReader.GetValue(i);

                if (val is Guid guid)
                {
                    return guid;
                }
            }
            catch
            {
                // ignored
            }

            return Guid.NewGuid();
        }
    }
}
