/*
 * Pairs a certificate ID with the store information for that certificate, as one immutable value
 * with value equality. New runs each part through Arguments.ThrowIf with a check against that
 * type's Empty value, while the parameterless constructor builds the all-empty pair that Empty
 * holds.
 */
using System.Text;

namespace Ixdalin.Foundation.Core.Security.Certificates;


[PublicAPI]
public readonly struct CertificateInfo: IEquatable<CertificateInfo>
{
    public static readonly CertificateInfo Empty = new();

    private readonly CertificateId _id;
    private readonly StoreInfo _storeInfo;

    public static CertificateInfo New(CertificateId id, StoreInfo storeInfo)
    {
        return new CertificateInfo(
            id: ValidatedCertificateId(id),
            storeInfo: ValidatedStoreInfo(storeInfo)
        );
    }

    public CertificateInfo()
        : this(
            id: CertificateId.Empty,
            storeInfo: StoreInfo.Empty
        ) {}

    private CertificateInfo(CertificateId id, StoreInfo storeInfo)
    {
        _id = id;
        _storeInfo = storeInfo;
    }

    public CertificateId Id => _id;

    public StoreInfo StoreInfo => _storeInfo;

    private static CertificateId ValidatedCertificateId(CertificateId value)
    {
        // The == test uses CertificateId.Equals, so any ID whose four parts are all null counts as
        // empty, including CertificateId.New(null, null, new byte[0]), because an empty serial
        // number is stored as null.
        return Arguments.ThrowIf(value, _ => value == CertificateId.Empty, "id", "Certificate ID cannot be empty");
    }

    private static StoreInfo ValidatedStoreInfo(StoreInfo value)
    {
        return Arguments.ThrowIf(value, _ => value == StoreInfo.Empty, "storeInfo", "Store info cannot be empty");
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("CertificateInfo");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace,
        // giving "CertificateInfo { Id = ..., StoreInfo = ... }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Id = ");
        builder.Append(Id);
        builder.Append(", StoreInfo = ");
        builder.Append(StoreInfo);
        return true;
    }

    public static bool operator ==(CertificateInfo left, CertificateInfo right)
    {
        return left.Equals(right);
    }
    public static bool operator !=(CertificateInfo left, CertificateInfo right)
    {
        return !left.Equals(right);
    }
    public override int GetHashCode()
    {
        // The hash is the ID's hash times HashCodeBuilder.DefaultMultiplier plus the store hash,
        // and it draws on the same two default comparers as Equals, so equal values get equal
        // hashes.
        return 0
             + EqualityComparer<CertificateId>.Default.GetHashCode(_id) * HashCodeBuilder.DefaultMultiplier
             + EqualityComparer<StoreInfo>.Default.GetHashCode(_storeInfo);
    }
    public override bool Equals(object? obj)
    {
        return obj is CertificateInfo certificateInfo && Equals(certificateInfo);
    }
    public bool Equals(CertificateInfo other)
    {
        return EqualityComparer<CertificateId>.Default.Equals(_id, other._id) && EqualityComparer<StoreInfo>.Default.Equals(_storeInfo, other._storeInfo);
    }
}
