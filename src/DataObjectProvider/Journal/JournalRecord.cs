/*
 * A journal entry stamped with a version string, an internal version counter and a time, naming a
 * table, operation and object ID and carrying changed field values. Equality is by value across
 * every property, with ValuesData compared by content rather than by reference. GetHashCode mixes
 * the same properties, so records that compare equal also hash alike.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.Utils;

namespace FTM.Data.DF.DataObjectProvider.Journal
{
	[System.Diagnostics.DebuggerDisplay("{TableName}, {OperationType}, Values.Count: {ValuesData?.Count}, InternalVersion: {InternalVersion}, Version: {Version}")]
	public class JournalRecord
	{
		public string Version { get; set; }
		public int InternalVersion { get; set; }
		public DateTime Time { get; set; }
		public string TableName { get; set; }
		public OperationType OperationType { get; set; }
		public long Id { get; set; }
		public Dictionary<string, object> ValuesData { get; set; } //name-value pair of fields that were changed

		public override bool Equals(object input)
		{
			return this.Equals(input as JournalRecord);
		}

		/// <summary>
		/// Returns true if JournalRecord instances are equal
		/// </summary>
		/// <param name="input">Instance of JournalRecord to be compared</param>
		/// <returns>Boolean</returns>
		public bool Equals(JournalRecord input)
		{
			// Also catches a failed as-cast from the object overload, so comparing with a
			// non-record yields false.
			if (input == null)
				return false;

			// Version and ValuesData match when both are null or hold equal content; every other
			// field must be equal by ==.
			return
				(
					this.Version == input.Version ||
					(this.Version != null &&
					this.Version.Equals(input.Version))
				) &&
				(
					this.InternalVersion == input.InternalVersion &&
					this.Time == input.Time &&
					this.TableName == input.TableName &&
					this.OperationType == input.OperationType &&
					this.Id == input.Id &&
					(
						this.ValuesData == input.ValuesData ||
						(this.ValuesData != null && this.ValuesData.ContentEquals(input.ValuesData))
					)
				);
		}

		/// <summary>
		/// Gets the hash code
		/// </summary>
		/// <returns>Hash code</returns>
		public override int GetHashCode()
		{
			unchecked // Overflow is fine, just wrap
			{
				// Seed 41, multiplier 59; a null Version, TableName or ValuesData skips its step,
				// so nulls add nothing instead of throwing.
				int hashCode = 41;
				if (this.Version != null)
					hashCode = hashCode * 59 + this.Version.GetHashCode();
				hashCode = hashCode * 59 + this.InternalVersion.GetHashCode();
				hashCode = hashCode * 59 + this.Time.GetHashCode();
				if (this.TableName != null)
					hashCode = hashCode * 59 + this.TableName.GetHashCode();
				hashCode = hashCode * 59 + this.OperationType.GetHashCode();
				hashCode = hashCode * 59 + this.Id.GetHashCode();
				if (this.ValuesData != null) 
					hashCode = hashCode * 59 + this.ValuesData.GetContentHashCode();
				return hashCode;
			}
		}
	}
}
