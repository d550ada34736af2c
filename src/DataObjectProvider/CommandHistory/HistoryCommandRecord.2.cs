/*
 * A mutable snapshot of one command entry from the operation history: its identifiers, its
 * position within a macro command, the affected table and command type, its old and new values as
 * strings, and its hidden and deleted flags.
 */
using FTM.Shared.Commands;
using System;

namespace FTM.Data.DF.DataObjectProvider.CommandHistory
{
    /// <summary>
    /// Моментальный снимок для элемента Команды из Истории операций
    /// </summary>
    public class HistoryCommandRecord
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public int Id { get; set; }

        public int ChangeMacroCommandId { get; set; }

        public int OrderNumber { get; set; }

        public int TableId { get; set; }

        public int CommandType { get; set; }

        public string OldValues { get; set; }

        public string NewValues { get; set; }

        public bool IsHidden { get; set; }

        /// <summary>
        /// Owner, OwnerId, Type and Uid are nullable, so a record can carry none of them.
        /// </summary>
        public CommandOwner? Owner { get; set; }

        public int? OwnerId { get; set; }

        public CommandOperationType? Type { get; set; }

        public Guid? Uid { get; set; }

        public bool Deleted { get; set; }
    }
}
