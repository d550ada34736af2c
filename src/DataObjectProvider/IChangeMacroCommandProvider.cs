/*
 * Macro command upkeep: marking hidden or deleted, flagging several from the first, and removing
 * empty ones with progress and cancellation.
 */
using FTM.Shared;
using System;
using System.Threading;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IChangeMacroCommandProvider: IDataObjectProvider
	{
		int SetDeletedMultipleFromFirst(long commandCount);
		bool SetIsHidden(int id, bool hidden = true);
		bool SetDeleted(int id);
		bool DeleteEmpty(int? limit, IProgress<double> progress, CancellationToken ct);
	}
}
