/*
 * Master source provider that adds id listing, media-based lookup of associated source objects,
 * and spell-check text pairs.
 */
using System;
using System.Collections.Generic;
using FTM.Data.DF.DataObjects;

namespace FTM.Data.DF.DataObjectProvider
{
	public interface IMasterSourceProvider : IDataObjectProvider
	{
		IList<long> GetAssociatedSourceObjectIDsWhichContainsMedia(long mediaFileID);

		IList<long> GetAllIDs();

		IList<Tuple<long, string>> GetMasterSourceInfoForSpellCheck();
	}
}
