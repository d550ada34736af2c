/*
 * Plain data record for one stored history command: its IDs, order, table, type, serialized old
 * and new values and hidden flag, plus nullable extended fields.
 */
using System;
using FTM.Shared.Commands;

namespace FTM.Data.DF.DataObjectProvider.CommandHistory
{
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

		#region Extended DTO properties with mapping

		/// <summary>
		/// Nullable, so an unset owner, owner ID, operation type or UID stays distinct from the
		/// enum or Guid default value.
		/// </summary>
		public CommandOwner? Owner { get; set; }

		public int? OwnerId { get; set; }

		public CommandOperationType? Type { get; set; }

		public Guid? Uid { get; set; }

		public bool Deleted { get; set; }

		#endregion
	}
}
