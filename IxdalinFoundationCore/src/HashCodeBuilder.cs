/*
 * Accumulates a hash code immutably: each Add call folds its values into the stored hash and
 * returns a new builder with the same multiplier, so calls chain and GetHashCode reads the result.
 * Equality compares both hash and multiplier.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.Foundation.Core
{
    public readonly struct HashCodeBuilder : IEquatable<HashCodeBuilder>
    {
        internal const int DefaultMultiplier = -1521134295;

        private readonly int _hash;
        private readonly int _multiplier;

        public static HashCodeBuilder Create(int initialHash = 0, int? multiplier = null)
        {
            return new HashCodeBuilder(initialHash, multiplier ?? DefaultMultiplier);
        }

        public HashCodeBuilder(int initialHash, int multiplier)
        {
            if (multiplier == 0)
                throw new ArgumentOutOfRangeException(nameof(multiplier), "multiplier must not be zero");
            // An even multiplier would shift the top bit of earlier values out on every multiply;
            // zero, though even, gets its own message above.
            if (multiplier % 2 == 0)
                throw new ArgumentOutOfRangeException(nameof(multiplier), "multiplier must be an odd value");

            _hash = initialHash;
            _multiplier = multiplier;
        }

        public HashCodeBuilder AddHashCodes(params IEnumerable<int> hashCodes)
        {
            return new HashCodeBuilder(hashCodes.ThrowIfNull(nameof(hashCodes))
                .Aggregate(_hash, CombineHashCodes), _multiplier);
        }

        public HashCodeBuilder AddObjects<T>(IEnumerable<T> objects)
        {
            // Null items are skipped rather than counted, so they leave the hash unchanged.
            return new HashCodeBuilder(objects.ThrowIfNull(nameof(objects))
                .Where(item => item != null)
                .Select(item => item!.GetHashCode())
                .Aggregate(_hash, CombineHashCodes), _multiplier);
        }

        /// <summary>
        /// With multiplier 3 from hash 0, adding 1 then 2: 0*3+1 = 1, then 1*3+2 = 5.
        /// </summary>
        private int CombineHashCodes(int prevHashCode, int hashCode)
        {
            return (prevHashCode * _multiplier) + hashCode;
        }

        public override bool Equals(object? obj)
        {
            return obj is HashCodeBuilder that && Equals(that);
        }

        public bool Equals(HashCodeBuilder other)
        {
            return _hash == other._hash &&
                   _multiplier == other._multiplier;
        }

        public override int GetHashCode()
        {
            return _hash;
        }
    }
}
