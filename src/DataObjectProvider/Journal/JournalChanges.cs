/*
 * One journal change: table, operation type, object ID, optional UID and a map of changed field
 * names to values.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    public class JournalChanges
    {
        public string TableName { get; set; }
        public OperationType OperationType { get; set; }
        public long ObjectId { get; set; }
        public System.Guid? UID { get; set; }
        public Dictionary<string, object> ValuesData { get; set; } //name-value pair of fields that were changed
    }
}
