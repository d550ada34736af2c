/*
 * Shared data types for data object providers: change notification args, filter colour info, join
 * descriptions, journal queries over media changes and sort descriptors. JoinedTableDescription
 * turns its stored names into a field list and a JOIN clause that callers splice into SQL. The
 * IJournalProvider extensions read the change list from a version and reduce it to at most one
 * entry per MediaFile ID. SortDescriptor holds one of three sort forms, a column, custom ORDER BY
 * text or a formatter function, and its equality looks only at column, direction and sort order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using FTM.Data.DF.DataObjects;
using FTM.Data.DF.Utils;
using FTM.Data.DF.DataObjectProvider.Journal;

namespace FTM.Data.DF.DataObjectProvider
{
    // Event args for the content changed.
    public class ContentChangedArgs
    {
        /// <summary>
        /// Single-person form; PersonsID stays null.
        /// </summary>
        public ContentChangedArgs(long personID)
        {
            PersonID = personID;
        }

        /// <summary>
        /// Multi-person form; PersonID stays null, so readers must check which of the two is set.
        /// </summary>
        public ContentChangedArgs(IEnumerable<long> personsID)
        {
            PersonsID = personsID;
        }

        public long? PersonID { get; }
        public IEnumerable<long> PersonsID { get; }
    }

    public struct DynamicFilterPersonColorInfo
    {
        public DynamicFilterPersonColorInfo(long colorIndex, string colors, long itemID, int type, bool itemIsFrozen, bool itemIsReady)
        {
            ColorIndex = colorIndex;
            Colors = colors;
            ItemID = itemID;
            Type = type;
            ItemIsFrozen = itemIsFrozen;
            ItemIsReady = itemIsReady;
        }
        public long ColorIndex { get; }
        public string Colors { get; }
        public long ItemID { get; }
        public int Type { get; }
        public bool ItemIsFrozen { get; }
        public bool ItemIsReady { get; }
    }

    // Defined to contain description data about a table which must be joined to another when fetching data, i.e.
    // if a tabe must be joined to another to fetch some data, we could decribe how to do this using this struct
    public struct JoinedTableDescription
    {
        private string _joinedTableName;
        private string _joinedTableAKA;
        private List<string> _joinedFields;
        private string _joinedTableFieldToJoinBy;
        private string _tableName;
        private string _fieldToJoinWith;

        /// <summary>
        /// Values are stored as given; nothing is checked until GetStatements builds text from
        /// them.
        /// </summary>
        public JoinedTableDescription(string joinedTableName, string joinedTableAKA, List<string> joinedFields, string joinedTableFieldToJoinBy, string tableName, string fieldToJoinWith)
        {
            _joinedTableName = joinedTableName;
            _joinedTableAKA = joinedTableAKA;
            _joinedFields = joinedFields;
            _joinedTableFieldToJoinBy = joinedTableFieldToJoinBy;
            _tableName = tableName;
            _fieldToJoinWith = fieldToJoinWith;
        }

        /// <summary>
        /// Example: joined table Person, AKA p, fields [Name, Sex], join field ID, table Fact,
        /// field PersonID gives fields "p.Name,p.Sex" and clause "JOIN Person p ON p.ID =
        /// Fact.PersonID".
        /// </summary>
        public (string joinFields, string joinClause) GetStatements()
        {
            string tableAKA = _joinedTableAKA ?? _joinedTableName;
            // A null field list makes joinFields null; an empty list yields an empty string,
            // because the untouched seed builder is converted as is.
            string joinFields = _joinedFields?.Aggregate(new StringBuilder(), (sbFields, field) =>
            {
                // The comma goes only between entries, so there is no leading or trailing
                // separator.
                if (sbFields.Length > 0)
                    sbFields.Append(',');
                sbFields.Append(tableAKA);
                sbFields.Append('.');
                sbFields.Append(field);
                return sbFields;
            }, sbFields =>
            {
                return sbFields.ToString();
            });
            // With a null AKA, the fields and the ON side fall back to the joined table name.
            string joinClause = "JOIN " + _joinedTableName + " " + _joinedTableAKA + " ON " + (_joinedTableAKA ?? _joinedTableName) + "." + _joinedTableFieldToJoinBy + " = " + _tableName + "." + _fieldToJoinWith;

            return (joinFields, joinClause);
        }
    }

    public static class IJournalProviderExtension
    {
        /// <summary>
        /// Keeps MediaFile inserts, deletes and updates, then only the first change per ID in the
        /// order the journal returns them, as (ID, operation) pairs.
        /// </summary>
        public static IEnumerable<Tuple<long, OperationType>> GetCurrentlyAddedDeletedUpdatedMedias(this IJournalProvider journalProvider, string fromVersion)
        {
            return journalProvider.ChangesItemsFromVersion(fromVersion, true)
                 .Where(change => change.TableName == "MediaFile" && (change.OperationType == OperationType.Insert || change.OperationType == OperationType.Delete || change.OperationType == OperationType.Update))
                 .GroupBy(change => change.Id)
                 .Select(g => g.First())
                 .Select(change => Tuple.Create(change.Id, change.OperationType));
        }

        public static IEnumerable<Tuple<long, OperationType>> GetCurrentlyDeletedAndUpdatedAndAbsentMedia(this IJournalProvider journalProvider, string fromVersion, HashSet<long> absentMediaIDs)
        {
            var changes = journalProvider.ChangesItemsFromVersion(fromVersion, true);

            changes.Reverse();

            // Keyed by media ID so each ID appears once; the first qualifying change seen for an
            // ID wins and later ones for it are ignored.
            Dictionary<long, Tuple<long, OperationType>> changedMedias = new Dictionary<long, Tuple<long, OperationType>>();

            foreach (var change in changes)
            {
                if (change.TableName == "MediaFile")
                {
                    if (change.OperationType == OperationType.Delete)
                    {
                        if (!changedMedias.ContainsKey(change.Id))
                            changedMedias.Add(change.Id, Tuple.Create(change.Id, change.OperationType));
                    }
                    else if (change.OperationType == OperationType.Update)
                    {
                        // An update counts only when its values include FileHash and the media is
                        // not in absentMediaIDs; absent media are reported below as inserts
                        // instead.
                        if ((change.ValuesData?.ContainsKey("FileHash") ?? false)
                            && !changedMedias.ContainsKey(change.Id) && !absentMediaIDs.Contains(change.Id))
                            changedMedias.Add(change.Id, Tuple.Create(change.Id, change.OperationType));
                    }
                }
            }

            // Absent media not already recorded become Insert entries; an absent ID that already
            // has a Delete keeps the Delete.
            foreach (long mediaID in absentMediaIDs)
            {
                if (!changedMedias.ContainsKey(mediaID))
                    changedMedias.Add(mediaID, Tuple.Create(mediaID, OperationType.Insert));
            }

            // Copies the values into a list, so the result does not depend on the local
            // dictionary.
            return changedMedias.Values.ToList();
        }
    }

    public class SortDescriptor : IEquatable<SortDescriptor>
    {
        /// <summary>
        /// Pairs an extra query text with the providers it involves; the array passed in is exposed
        /// as an IEnumerable.
        /// </summary>
        public class ExtraQueryInfo
        {
            public ExtraQueryInfo(string extraQuery, IDataObjectProvider[] participatingDataProviders)
            {
                ExtraQuery = extraQuery;
                ParticipatingDataProviders = participatingDataProviders;
            }

            public string ExtraQuery { get; private set; }
            public IEnumerable<IDataObjectProvider> ParticipatingDataProviders
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Column form: a null column name throws, while CustomOrderBy and the formatter fields
        /// stay null.
        /// </summary>
        public SortDescriptor(string columnName, bool ascending, SortDescriptorSortOrder sortOrder = SortDescriptorSortOrder.Default, string collateFunction = null)
        {
            if (columnName == null)
                throw new ArgumentNullException("'columnName' parameter is null");

            ColumnName = columnName;
            Ascending = ascending;
            SortOrder = sortOrder;
            CollateFunction = collateFunction;
        }

        /// <summary>
        /// Chains to the column constructor, so the null column check applies; collateFunction is
        /// assigned here because the chained call leaves it null.
        /// </summary>
        public SortDescriptor(string columnName, bool ascending, string formatterFunctionName, object formatterParameter, ExtraQueryInfo[] orderedExtraQueriesToPassAsParameter, SortDescriptorSortOrder sortOrder = SortDescriptorSortOrder.Default, string collateFunction = null) : this(columnName, ascending, sortOrder)
        {
            FormatterFunctionName = formatterFunctionName;
            FormatterParameter = formatterParameter;
            OrderedExtraQueriesToPassAsParameter = orderedExtraQueriesToPassAsParameter;
            CollateFunction = collateFunction;
        }

        /// <summary>
        /// Custom form: null or empty text throws; ColumnName stays null, so GetHashCode uses 0 for
        /// it.
        /// </summary>
        public SortDescriptor(bool ascending, string customOrderBy, SortDescriptorSortOrder sortOrder = SortDescriptorSortOrder.Default)
        {
            if (String.IsNullOrEmpty(customOrderBy))
                throw new ArgumentNullException(nameof(customOrderBy));
            CustomOrderBy = customOrderBy;
            Ascending = ascending;
            SortOrder = sortOrder;
        }

        /// <summary>
        /// Function form: sorts by a named formatter with one parameter and no column; a null or
        /// empty name throws.
        /// </summary>
        public SortDescriptor(bool ascending, string customFunctionName, object customFunctionParameter, SortDescriptorSortOrder sortOrder = SortDescriptorSortOrder.Default, string collateFunction = null)
        {
            if (String.IsNullOrEmpty(customFunctionName))
                throw new ArgumentNullException(nameof(customFunctionName));

            Ascending = ascending;
            FormatterFunctionName = customFunctionName;
            FormatterParameter = customFunctionParameter;
            SortOrder = sortOrder;
            CollateFunction = collateFunction;
        }

        public string ColumnName { get; private set; }
        public string CustomOrderBy { get; private set; }
        public string CollateFunction { get; private set; }

        public bool Ascending { get; private set; }
        public SortDescriptorSortOrder SortOrder { get; private set; }
        public string FormatterFunctionName { get; private set; }
        public object FormatterParameter { get; private set; }
        public ExtraQueryInfo[] OrderedExtraQueriesToPassAsParameter { get; private set; }

        public override bool Equals(object obj)
        {
            if (!(obj is SortDescriptor))
                return false;
            return Equals((SortDescriptor)obj);
        }

        /// <summary>
        /// Sums the same parts that Equals compares, so equal descriptors hash alike; a null column
        /// contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            return (ColumnName?.GetHashCode() ?? 0) + Ascending.GetHashCode() + SortOrder.GetHashCode();
        }

        /// <summary>
        /// Compares only column, direction and sort order, so descriptors that differ just in
        /// CustomOrderBy, formatter or collation count as equal.
        /// </summary>
        public bool Equals(SortDescriptor other)
        {
            return String.Equals(ColumnName, other.ColumnName) && Ascending == other.Ascending && SortOrder == other.SortOrder;
        }
    }

}
