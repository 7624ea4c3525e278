using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Ixdalin.Foundation;

namespace Ixdalin.Foundation.Core.Collections.Generic
{
    /// <summary>
    /// Classes derived for collections of <see cref="T" /> items that implement value semantics.
    /// Hence, whenever two instances have the same members, are considered equal (<see cref="Equals(Object)"/>),
    /// and generate the identical hash code (<see cref="GetHashCode"/>).
    /// </summary>
    /// <typeparam name="T">
    /// Type of items in the collection.
    /// </typeparam>
    [Serializable]
    public sealed class ValueArray<T> : IReadOnlyList<T>, IEquatable<T[]>, IEquatable<ValueArray<T>>
    {
        private readonly T[] _values;

        internal ValueArray(T[] array)
        {
            // The array is kept as given, not copied, so the caller must not change it afterwards.
            // Equality and the hash code read it on every call.
            _values = Arguments.ThrowIfNull(array, nameof(array));
        }

        /// <summary>
        /// Get constant of the empty <see cref="ValueArray{T}"/>.
        /// Hence, the singular instance with the <see cref="Count"/> 0.
        /// </summary>
        public static readonly ValueArray<T> Empty = new ValueArray<T>(Array.Empty<T>());

        /// <summary>
        /// Get the value of the array element with the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public T this[int index] => _values[index];

        public bool Equals(T[]? other)
        {
            // An empty instance also equals a null array, while a non-empty one never does.
            if (Length == 0)
            {
                return other == null || other.Length == 0;
            }

            return other != null && _values.SequenceEqual(other);
        }

        public bool Equals(ValueArray<T>? other)
        {
            if (other is null)
            {
                return false;
            }

            // This is a cheap reject before the element-by-element comparison. It holds only while
            // equal sequences produce equal hash codes. The hash is recomputed on each call.
            if (GetHashCode() != other.GetHashCode())
            {
                return false;
            }

            return _values.SequenceEqual(other._values);
        }

        /// <inheritdoc/>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)_values).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return HashCodeBuilder.Create(0).AddObjects(_values).GetHashCode();
        }

        /// <inheritdoc cref="IReadOnlyCollection{T}.Count" />
        public int Length => _values.Length;

        /// <inheritdoc />
        public override string ToString()
        {
            return "[" + string.Join(", ", _values) + "]";
        }

        /// <inheritdoc />
        public int Count => _values.Length;

        /// <inheritdoc/>
        public static bool operator ==(ValueArray<T>? left, ValueArray<T>? right)
        {
            // Reference equality covers both sides being null. A null left with a non-null right
            // yields false.
            return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
        }

        public static bool operator !=(ValueArray<T>? left, ValueArray<T>? right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Anything that is not a ValueArray&lt;T&gt;, including a plain T[], becomes null here and
        /// compares unequal, even where Equals(T[]) would return true.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return Equals(obj as ValueArray<T>);
        }
    }
}
