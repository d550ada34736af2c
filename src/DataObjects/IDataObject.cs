/*
 * Defines the data object state enum and the editable record contract. The record replaces the
 * read-only base indexer with a settable one named Fields, and adds change tracking that can be
 * switched off, Save, Remove, a state, and the IOriginator<object> contract.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FTM.Data.DF.DataObjects
{
    public enum DataObjectState
    {
        Ready = 0,
        Deleted,
        Fault
    }

    public interface IDataObject:IReadonlyDataObject,IOriginator<object>
    {
        [IndexerName("Fields")]
        new object this[string key] { get; set;  }
        bool HasChanges { get; }
        void Save();
        void Remove();

        DataObjectState State { get; }

        /// <summary>
        /// This property allows us to turn off tracking by unsaved changes.
        /// </summary>
        bool IsTrackUnsavedChangesEnable { get; set; }

        IEnumerable<string> GetKeysOfChangedValues();
    }
}
