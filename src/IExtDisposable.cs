/*
 * A disposable object that also reports whether it has already been disposed.
 */
using System;

namespace FTM.Data.DF
{
    public interface IExtDisposable : IDisposable
    {
        bool IsDisposed { get; }
    }
}
