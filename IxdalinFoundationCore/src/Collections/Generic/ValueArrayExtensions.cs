namespace Ixdalin.Foundation.Core.Collections.Generic;

public static class ValueArrayExtensions
{
    /// <summary>
    /// Copies the items into a fresh array, since a <see cref="ValueArray{T}"/> keeps the array it is given.
    /// </summary>
    public static ValueArray<T> ToValueArray<T>(this IEnumerable<T> source)
    {
        return new ValueArray<T>(source.ToArray());
    }
}
