/*
 * Defines a field bit mask and a sort order for copilot log records.
 */
using System;
namespace FTM.Data.DF.Utils.Copilot
{
    [Flags]
    public enum CopilotLogRecordMask
    {
        None = 0,
        /// <summary>
        /// Each field has its own bit, so masks combine: Id | EventType equals 5.
        /// </summary>
        Id = 1 << 0,
        DocumentID = 1 << 1,
        EventType = 1 << 2,
        Source = 1 << 3,
        SubSource = 1 << 4,
        AppBuild = 1 << 5
    }

    public enum CopilotLogEnumerationOrder
    {
        Asc,
        Desc
    }
}
