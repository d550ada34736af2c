/*
 * Reduces journal records since a given version to one (id, operation) pair per MediaFile object,
 * reading ChangesItemsFromVersion with version changes included. The first query keeps the first
 * returned change per ID; the second scans in reverse, keeps deletes and file-hash updates, and
 * then reports absent media as inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Data.DF.DataObjectProvider.Journal;

namespace FTM.Data.DF.DataObjectProvider
{
    public static class IJournalProviderExtension
    {
        /// <summary>
        /// GroupBy keeps groups and their elements in source order, so each ID maps to its first
        /// returned record; an insert followed by a delete of the same ID yields Insert.
        /// </summary>
        public static IEnumerable<Tuple<long, OperationType>> GetCurrentlyAddedDeletedUpdatedMedias(this IJournalProvider journalProvider, string fromVersion)
        {
            // Строка журнала == одна операция (INSERT, UPDATE, DELETE) в объекте
            return journalProvider.ChangesItemsFromVersion(fromVersion, true)
                .Where(change => change.TableName == "MediaFile" && (change.OperationType == OperationType.Insert || change.OperationType == OperationType.Delete || change.OperationType == OperationType.Update))
                .GroupBy(change => change.Id)
                .Select(g => g.First())
                .Select(change => Tuple.Create(change.Id, change.OperationType));
        }

        public static IEnumerable<Tuple<long, OperationType>> GetCurrentlyDeletedAndUpdatedAndAbsentMedia(
            this IJournalProvider journalProvider,
            string fromVersion,
            HashSet<long> absentMediaIDs)
        {
			// Строка журнала == одна операция (INSERT, UPDATE, DELETE) в объекте
	        List<JournalRecord> records = journalProvider.ChangesItemsFromVersion(fromVersion, true);
	        // Reversing makes records at the end of the list be seen first, so the ContainsKey
	        // checks below keep those for each ID.
	        records.Reverse();

			Dictionary<long, Tuple<long, OperationType>> deletedAndUpdatedMediaIds = new Dictionary<long, Tuple<long, OperationType>>();
			foreach (JournalRecord record in records)
	        {
		        if (record.TableName != "MediaFile")
	            {
		            continue;
	            }
	          
		        if (record.OperationType == OperationType.Delete)
		        {
			        if (!deletedAndUpdatedMediaIds.ContainsKey(record.Id))
			        {
				        deletedAndUpdatedMediaIds.Add(record.Id, Tuple.Create(record.Id, record.OperationType));
			        }
		        }
		        else if (record.OperationType == OperationType.Update)
		        {
			        // An update counts only if it touched FileHash and the ID is not absent; an
			        // absent ID 5 with such an update is skipped here and reported as Insert
			        // below.
			        if (record.ValuesData?.ContainsKey("FileHash") == true
				        && !deletedAndUpdatedMediaIds.ContainsKey(record.Id)
						&& !absentMediaIDs.Contains(record.Id))
			        {
				        // Новый Update
				        deletedAndUpdatedMediaIds.Add(record.Id, Tuple.Create(record.Id, record.OperationType));
			        }
		        }
	        }
	        
			// An absent ID already recorded as Delete keeps it; every other absent ID is added as
			// Insert.
			foreach (long absentMediaID in absentMediaIDs)
			{
				if (!deletedAndUpdatedMediaIds.ContainsKey(absentMediaID))
				{
					deletedAndUpdatedMediaIds.Add(absentMediaID, Tuple.Create(absentMediaID, OperationType.Insert));
				}
			}

			return deletedAndUpdatedMediaIds.Values.ToList();
        }
    }
}
