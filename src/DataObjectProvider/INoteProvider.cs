/*
 * Note provider: finds an object's first note by category, and gives id and text pairs for spell
 * checking.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface INoteProvider : IDataObjectProvider
	{
		IDataObject GetFirstNoteWithCategory(long dataObjectID, long linkTableID, string category, bool takeIntoAccountEmptyCategory);

		IList<Tuple<long, string>> GetNoteInfoForSpellCheck();
	}
}
