/*
 * One journal entry, with value equality and a matching hash: a version string and internal
 * version number, a time, the table, the operation type, the object ID and a column-to-value map.
 * Equals compares every field, treating two nulls as equal and comparing ValuesData by content
 * through ContentEquals, while GetHashCode mixes the same fields in order, using
 * GetContentHashCode for the map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
    /// <summary>
    /// The debugger shows the table, operation, value count and both versions instead of the type
    /// name.
    /// </summary>
    [DebuggerDisplay("{TableName}, {OperationType}, Values.Count: {ValuesData?.Count}, InternalVersion: {InternalVersion}, Version: {Version}")]
    public class JournalRecord
    {
        public string Version { get; set; }

        public int InternalVersion { get; set; }

        public DateTime Time { get; set; }

        public String TableName { get; set; }

        public OperationType OperationType { get; set; }

        public Int64 Id { get; set; }

        public Dictionary<string, object> ValuesData { get; set; }

        /// <summary>
        /// Returns true if JournalRecord instances are equal
        /// </summary>
        /// <param name="input">Instance of JournalRecord to be compared</param>
        /// <returns>Boolean</returns>
        public override bool Equals(object input)
        {
            // An argument that is not a JournalRecord becomes null through as, so this returns
            // false for it.
            return this.Equals(input as JournalRecord);
        }

        /// <summary>
        /// Returns true if JournalRecord instances are equal
        /// </summary>
        /// <param name="input">Instance of JournalRecord to be compared</param>
        /// <returns>Boolean</returns>
        public bool Equals(JournalRecord input)
        {
	        // Version and TableName match when both are null or the strings are equal; ValuesData
	        // matches when both refer to the same dictionary, both are null, or ContentEquals
	        // reports equal contents.
	        if (input == null)
	        {
		        return false;
			}
			
			// TableName is part of equality, as it is of GetHashCode.
			return 
                (
	                Version == input.Version ||
	                (Version != null &&
	                 Version.Equals(input.Version))
                ) &&
                (
	                TableName == input.TableName ||
	                (TableName != null &&
	                 TableName.Equals(input.TableName))
                ) &&
                (
	                InternalVersion == input.InternalVersion &&
	                Time == input.Time &&
	                OperationType == input.OperationType &&
	                Id == input.Id &&
	                (
		                ValuesData == input.ValuesData ||
		                (ValuesData != null &&
		                 ValuesData.ContentEquals(input.ValuesData))
	                )
                );
        }

        /// <summary>
        /// Gets the hash code
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
	        // The seed 41 and multiplier 59 fold each field in turn; unchecked lets the products
	        // wrap instead of throwing in a checked context.
	        unchecked // Overflow is fine, just wrap
	        {
		        int hashCode = 41;
		        // A null Version, TableName or ValuesData is skipped rather than hashed, so that
		        // step leaves the running value unchanged.
		        if (Version != null)
		        {
			        hashCode = (hashCode * 59) + Version.GetHashCode();
		        }
		        hashCode = (hashCode * 59) + InternalVersion.GetHashCode();
		        hashCode = (hashCode * 59) + Time.GetHashCode();
		        if (TableName != null)
		        {
			        hashCode = (hashCode * 59) + TableName.GetHashCode();
		        }

		        hashCode = (hashCode * 59) + OperationType.GetHashCode();
		        hashCode = (hashCode * 59) + Id.GetHashCode();
		        if (ValuesData != null)
		        {
			        // The map is hashed by content, matching the content comparison in Equals,
			        // rather than by dictionary reference.
			        hashCode = (hashCode * 59) + ValuesData.GetContentHashCode();
		        }

		        return hashCode;
	        }
        }
    }
}
