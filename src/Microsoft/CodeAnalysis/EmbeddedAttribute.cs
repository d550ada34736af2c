// When using .NET SDK projects targeting .NET Standard prior 2.1
// the compiler generated attribute `CompilerGenerated` is incorrectly
// applied instead of the `EmbeddedAttribute`
// since they're constructors are identical, the compilation fails.

// Some references about Embedded types
// https://github.com/dotnet/csharplang/blob/593f07a3f5dcba62f17eef0a853f2f5fabe9ac1e/proposals/csharp-8.0/nullable-reference-types-specification.md#reference-type-nullability
// https://github.com/dotnet/roslyn/blob/master/docs/features/nullable-metadata.md

using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// The <see cref="EmbeddedAttribute"/> is an attribute synthesized by
    /// the compiler when embedding types such as <see cref="System.Runtime.CompilerServices.TupleElementNamesAttribute"/>,
    /// <see cref="System.Runtime.CompilerServices.NullableAttribute"/> or <see cref="System.Runtime.CompilerServices.NullableContextAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class
         | AttributeTargets.Enum
         | AttributeTargets.Struct
         | AttributeTargets.Interface
         | AttributeTargets.Delegate,
      AllowMultiple = false,
      Inherited = false)]
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
