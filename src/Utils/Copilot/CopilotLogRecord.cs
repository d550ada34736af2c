/*
 * An immutable record of one logged event. It holds the IDs, event type, source and sub-source,
 * app build, event time and an extended key-value payload, and the constructor sets each of them
 * once.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.Utils.Copilot
{
	public class CopilotLogRecord
	{
		/// <summary>
		/// Every instance gets the same six flags. EventTime and ExtendedData are not among them,
		/// and nothing in the class changes the mask.
		/// </summary>
		public readonly CopilotLogRecordMask Mask = CopilotLogRecordMask.Id | CopilotLogRecordMask.DocumentID |
			CopilotLogRecordMask.EventType | CopilotLogRecordMask.Source | CopilotLogRecordMask.SubSource | CopilotLogRecordMask.AppBuild;

		public readonly Int64 Id;
		public readonly Int64? DocumentID;
		public readonly Int64 EventType;
		public readonly Int64 Source;
		public readonly Int64 SubSource;
		public readonly String AppBuild;
		public readonly DateTime EventTime;
		public readonly IReadOnlyDictionary<String, Object> ExtendedData;

		public CopilotLogRecord(Int64 id, Int64? documentId, Int64 eventType, Int64 source, Int64 subSource, DateTime eventTime, String appBuild,
			IReadOnlyDictionary<String, Object> extendedData)
		{
			Id = id;
			DocumentID = documentId;
			EventType = eventType;
			Source = source;
			SubSource = subSource;
			AppBuild = appBuild;
			EventTime = eventTime;
			ExtendedData = extendedData;
		}
	}
}
