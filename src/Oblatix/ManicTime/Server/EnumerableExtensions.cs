using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Extension methods for IList to simplify null and empty checks.
/// 
/// The @System.Diagnostics.CodeAnalysis.NotNullWhenAttribute(false) attribute on the 'collection' parameter
/// tells the compiler that if this method returns false, the 'collection' parameter is guaranteed to be non-null.
/// This allows the compiler to omit the null! operator when accessing Nullable properties which may be null,
/// because the compiler knows that if this method returns false, the underlying property cannot be null!
/// </summary>
public static class EnumerableExtensions 
{
    /// <summary>
    /// Takes IList, not IEnumerable, so emptiness comes from Count without enumerating; arrays and
    /// List&lt;T&gt; both qualify.
    /// </summary>
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection)
    {
        // Short-circuits, so Count is read only on a non-null collection.
        return collection == null || collection.Count == 0;
    }
}
