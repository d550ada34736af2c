/*
 * A disposable slot holding one cached object of type T.
 */
using System;

namespace FTM.Data.DF.Utils
{
  internal interface ICacheSlot<T> : IDisposable
  {
    T Object { get; }
  }
}
