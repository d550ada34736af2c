// this code should be available by default only in VS2019,
// but UWP apps are being built in VS2017 currently,
// so we need to add it manually

using System;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
  /// <summary>
  /// Defined here so that readonly structs compile when the framework being targeted lacks this
  /// attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Struct)]
  internal sealed class IsReadOnlyAttribute : Attribute
  {
  }
}
