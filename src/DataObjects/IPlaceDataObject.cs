/*
 * Place record contract with a read-write name, display name, and creation and update timestamps;
 * it does not extend IDataObject.
 */
using System;
namespace FTM.Data.DF.DataObjects
{
    /// <summary>
    /// For Place Objects
    /// </summary>
    public interface IPlaceDataObject
    {
        string Name
        {
            get;
            set;
        }

        string DisplayName
        {
            get;
            set;
        }

        DateTime CreateDate
        {
            get;
            set;
        }

        DateTime UpdateDate
        {
            get;
            set;
        }
    }
}
