/*
 * Carries either one changed person ID or a set of them; each constructor sets only its own
 * property, so the other stays null.
 */
using System.Collections.Generic;

namespace FTM.Data.DF.DataObjectProvider
{
    public class ContentChangedArgs
    {
        public ContentChangedArgs(long personID)
        {
            PersonID = personID;
        }

        public ContentChangedArgs(IEnumerable<long> personsID)
        {
            PersonsID = personsID;
        }

        public long? PersonID { get; }
        public IEnumerable<long> PersonsID { get; }
    }
}
