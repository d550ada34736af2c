using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace FTM.Data.DF.Utils {
    public class CompareHelper {
        /// <summary>
        /// Note with Zero chars contains unmutable garbage text, that cant be deleted nor modified.
        /// This stange records if exist leads us to countinuously sync-ed databases at FTM upgrade (0016513: Repro data loss during FTM 24.1 upgrade)
        /// So we must find and delete them after upgrade process.
        /// </summary>
        /// <returns>Collection of IDs</returns>
        public static IList<long> FindNotesWithZeroCharInText(SQLiteConnection conn) {
            List<long> noteIds = null;
            using (var cmd = new SQLiteCommand(conn)) {
                // SEARCH_BYTES is a custom function that must be bound to the connection. A result
                // of 0 or more means the two-zero-byte pattern occurs in the note text.
                cmd.CommandText = @"select ID from note where SEARCH_BYTES(cast(notetext as blob), x'0000') >=0";
                using (var reader = cmd.ExecuteReader()) {
                    if (reader.HasRows) {
                        noteIds = new List<long>();
                        while (reader.Read())
                            noteIds.Add(reader.GetValue(0).ToInt64());
                    }
                }
            }
            // Returns null, not an empty list, when no note matches, so callers must check for
            // null.
            return noteIds;
        }
    }
}
