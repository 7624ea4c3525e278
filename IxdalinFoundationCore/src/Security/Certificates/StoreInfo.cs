/*
 * Identifies a certificate store by its location and name as one value that can be compared,
 * sorted, hashed and used as a key. FromStore turns an open X509Store into this pair. Equality and
 * hashing both use the two fields, and ordering sorts by location first, then by name.
 */
namespace Ixdalin.Foundation.Core.Security.Certificates {
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// Immutable key for a certificate store: Location + StoreName.
	/// </summary>
	public readonly struct StoreInfo : IComparable, IComparable<StoreInfo>, IEquatable<StoreInfo> {
		/// <summary>
		/// Holds the default value of both enums, so it is equal to new StoreInfo().
		/// </summary>
		public static readonly StoreInfo Empty = new StoreInfo();
		private readonly StoreLocation storeLocation;
		private readonly StoreName storeName;

		public StoreInfo(StoreLocation storeLocation, StoreName storeName) {
			this.storeLocation = storeLocation;
			this.storeName = storeName;
		}

		public StoreLocation StoreLocation => this.storeLocation;
		public StoreName StoreName => this.storeName;

		public static StoreInfo FromStore(X509Store store) {
			Arguments.ThrowIfNull(store, nameof(store));
			StoreLocation loc = store.Location;
			StoreName name;
			// Names must match a StoreName member exactly, so a custom store name such as one
			// given by string throws instead of producing a value. The one member whose store has
			// another name is CertificateAuthority, whose store is named "CA".
			if (store.Name == "CA") {
				name = StoreName.CertificateAuthority;
			} else if (!Enum.TryParse(store.Name, out name)) {
				throw new InvalidOperationException($"Unsupported store name '{store.Name}'");
			}
			return new StoreInfo(loc, name);
		}

		public StoreInfo() : this(default(StoreLocation), default(StoreName)) {
		}

		/// <summary>
		/// Sorts by location, and only when the locations are equal does it compare the StoreName
		/// values by their enum order.
		/// </summary>
		public int CompareTo(StoreInfo that) {
			int cmp = this.StoreLocation.CompareTo(that.StoreLocation);
			return cmp != 0 ? cmp : this.StoreName.CompareTo(that.StoreName);
		}

		public int CompareTo(object obj) {
			if (obj == null) {
				return -1;
			}
			if (obj is not StoreInfo other) {
				throw new ArgumentException("Object must be of type 'CertificateId'");
			}
			return this.CompareTo(other);
		}

		public override String ToString() {
			return $"({this.StoreLocation}/{this.storeName})";
		}

		/// <summary>
		/// Inequality is built on ==, which calls Equals, so all three always give the same answer.
		/// </summary>
		public static bool operator !=(StoreInfo left, StoreInfo right) => !(left == right);

		public static bool operator ==(StoreInfo left, StoreInfo right) => left.Equals(right);

		/// <summary>
		/// Multiplies the location hash and adds the name hash, so two values with the same members
		/// in swapped roles usually hash apart. It reads the same two fields as Equals, so equal
		/// values get equal hashes.
		/// </summary>
		public override int GetHashCode() {
			return EqualityComparer<StoreLocation>.Default.GetHashCode(this.storeLocation) * HashCodeBuilder.DefaultMultiplier
				+ EqualityComparer<StoreName>.Default.GetHashCode(this.storeName);
		}

		public override bool Equals(object obj) => obj is StoreInfo other && this.Equals(other);

		public bool Equals(StoreInfo obj) =>
			EqualityComparer<StoreLocation>.Default.Equals(this.storeLocation, obj.storeLocation)
			&& EqualityComparer<StoreName>.Default.Equals(this.storeName, obj.storeName);

	}
}
