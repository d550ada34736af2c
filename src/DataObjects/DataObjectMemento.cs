/*
 * Snapshot of a data object's field values, state and lazy flag, holding its source only through a
 * weak reference, so the snapshot does not keep the source alive.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace FTM.Data.DF.DataObjects
{
    internal class DataObjectMemento
    {

        private Dictionary<string, object> _content;
        public DataObjectMemento(IDictionary<string, object> content, DataObjectState state, bool lazyMode, WeakReference originator)
        {
            // Copies the entries into a new dictionary, so later key changes to the source leave
            // the snapshot unchanged; the values themselves are shared references.
            Content = new Dictionary<string, object>(content);
            State = state;
            LazyMode = lazyMode;
            Originator = originator;
        }

        public Dictionary<string, object> Content
        {
            get
            {
                return _content;
            }
            private set
            {
                _content = value;
            }
        }
        public DataObjectState State { get; private set; }
        public bool LazyMode { get; private set; }

        public WeakReference Originator
        {
            get;
            private set;
        }
    }
}
