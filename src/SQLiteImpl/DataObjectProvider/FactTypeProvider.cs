/*
 * Fixed fact type ids for Name, AKA, Sex and AFN, plus a report query that returns facts for the
 * given persons as int/object pairs, optionally preferred only.
 */
using FTM.Data.DF.DataObjects;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider
{
    public enum FactTypeIDs
    {
        Name = 1,
        AKA = 46,
        Sex = 48,
        AFN = 85
    }

    public interface IFactProviderForReports
    {
        IEnumerable<Tuple<int, IDataObject>> GetPersonFactsForUnDocumentedFactsReport(IEnumerable<int> personIds, bool preferredOnly);
    }
}
