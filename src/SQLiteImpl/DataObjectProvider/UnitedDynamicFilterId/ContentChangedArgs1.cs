/*
 * Carries either one person id or a sequence of person ids as event arguments; whichever
 * constructor is used sets one property and leaves the other null.
 */
using System;
using System.Collections.Generic;

namespace FTM.Data.DF.SQLiteImpl.DataObjectProvider.UnitedDynamicFilterId
{
    /// <summary>
    /// Передача параметров из events
    /// </summary>
    public class ContentChangedArgs1
    {
        public ContentChangedArgs1(Int64 personID)
        {
            PersonID = personID;
        }

        public ContentChangedArgs1(IEnumerable<Int64> personsID)
        {
            PersonsID = personsID;
        }

        public Nullable<Int64> PersonID { get; private set; }
        public IEnumerable<Int64> PersonsID { get; private set; }
    }
}
