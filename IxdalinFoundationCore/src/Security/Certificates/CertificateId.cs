using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Collections.Generic;

namespace Ixdalin.Foundation.Core.Security.Certificates;


/// <summary>
/// Represents a SSL/TLS certificate ID which is defined by certificate subject name, issuer name, serial number and thumbprint.
/// </summary>
/// <remarks>
/// To parse the subject and issuer name values use <see cref="X500DistinguishedName"/>.
/// </remarks>
public readonly struct CertificateId: IEquatable<CertificateId>, IComparable, IComparable<CertificateId>
{
    #region Constants

    /// <summary>
    /// Represents an empty or undefined <see cref="CertificateId"/> object.
    /// </summary>
    public static readonly CertificateId Empty = new();

    #endregion


    #region Fields

    /// <summary>
    /// A null field means that part is unset. Empty, the parameterless constructor and
    /// default(CertificateId) all leave every field null, so they compare equal.
    /// </summary>
    private readonly X500DistinguishedName? _subjectName;
    private readonly X500DistinguishedName? _issuerName;
    private readonly IReadOnlyList<byte>?   _serialNumber;
    private readonly string?                _thumbprint;

    #endregion


    #region Construction and disposal

    /// <summary>
    /// Creates a new <see cref="CertificateId"/> object which represents a certificate ID defined by subject name,
    /// issuer name, serial number and thumbprint.
    /// </summary>
    /// <param name="subjectName"> The subject name of this certificate ID or null. </param>
    /// <param name="issuerName"> The issuer name of this certificate ID or null. </param>
    /// <param name="serialNumber"> The serial number of this certificate ID or null. </param>
    /// <param name="thumbprint"> The thumbprint of this certificate ID or null. </param>
    /// <returns> A new <see cref="CertificateId"/> object. </returns>
    /// <remarks>
    /// <b>Note:</b> The subject and issuer names of X.509 certificates are encoded as distinguished name strings
    /// according to RFC 2253 or its updated version RFC 4514. To parse the names use <see
    /// cref="X500DistinguishedName"/>.
    /// </remarks>
    public static CertificateId New(
        X500DistinguishedName? subjectName,
        X500DistinguishedName? issuerName,
        IEnumerable<byte>?     serialNumber = null,
        string?                thumbprint   = null
    )
    {
        // Every part goes through its validator here. Names are normalized, an empty serial
        // sequence becomes null, and an empty or whitespace thumbprint throws. Null parts stay
        // null.
        return new CertificateId(
            subjectName: ValidatedSubjectName(subjectName),
            issuerName: ValidatedIssuerName(issuerName),
            serialNumber: ValidatedSerialNumber(serialNumber),
            thumbprint: ValidatedThumbprint(thumbprint)
        );
    }

    /// <summary>
    /// Creates a new <see cref="CertificateId"/> object that represents a certificate ID of a server certificate.
    /// </summary>
    /// <param name="subjectName">
    /// The subject name of the server certificate identified by this <see cref="CertificateId"/> object.
    /// </param>
    /// <param name="issuerName">
    /// The issuer name of the server certificate identified by this <see cref="CertificateId"/> object.
    /// </param>
    /// <param name="serialNumber"> The serial number of the server certificate or null. </param>
    /// <param name="thumbprint"> The thumbprint of the server certificate or null. </param>
    /// <returns> A new <see cref="CertificateId"/> object that refers to a server certificate. </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="subjectName"/> is null.
    /// </exception>
    public static CertificateId NewServerCertificateId(
        X500DistinguishedName  subjectName,
        X500DistinguishedName? issuerName,
        IEnumerable<byte>?     serialNumber = null,
        string?                thumbprint   = null
    )
    {
        Arguments.ThrowIfNull(subjectName, nameof(subjectName));
        return New(subjectName, issuerName, serialNumber, thumbprint);
    }

    /// <summary>
    /// Creates a new <see cref="CertificateId"/> object that represents a certificate ID of a self-signed root CA
    /// certificate.
    /// </summary>
    /// <param name="subjectName">
    /// The subject name of the root CA certificate identified by this <see cref="CertificateId"/> object. The value is
    /// used as both subject name and issuer name.
    /// </param>
    /// <param name="serialNumber"> The serial number of the certificate or null. </param>
    /// <param name="thumbprint"> The thumbprint of the certificate or null. </param>
    /// <returns> A new <see cref="CertificateId"/> object that refers to a self-signed root CA certificate. </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="subjectName"/> is null.
    /// </exception>
    /// <remarks>
    /// Self-signed certificates have the same value for subject name and issuer name.
    /// </remarks>
    public static CertificateId NewRootCertificateId(
        X500DistinguishedName subjectName,
        IEnumerable<byte>?    serialNumber = null,
        string?               thumbprint   = null
    )
    {
        Arguments.ThrowIfNull(subjectName, nameof(subjectName));
        // The subject is passed twice because a self-signed certificate has the same subject and
        // issuer.
        return New(subjectName, subjectName, serialNumber, thumbprint);
    }

    /// <summary>
    /// Creates a new <see cref="CertificateId"/> object from a X.509 certificate.
    /// </summary>
    /// <param name="certificate"> The certificate object from which to extract the ID. </param>
    /// <returns> A new certificate ID object. </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="certificate"/> is null.
    /// </exception>
    public static CertificateId FromCertificate(X509Certificate2 certificate)
    {
        Arguments.ThrowIfNull(certificate, nameof(certificate));
        // The certificate's parts go through the same validators as New. Matching against a
        // certificate then compares normalized names with normalized names.
        return New(
            certificate.SubjectName,
            certificate.IssuerName,
            CertificateHelper.GetSerialNumber(certificate, removeTrailingZeroByte: true),
            certificate.Thumbprint
        );
    }

    /// <summary>
    /// Creates an empty <see cref="CertificateId"/> object.
    /// </summary>
    public CertificateId()
        : this(
            subjectName: null,
            issuerName: null,
            serialNumber: null,
            thumbprint: null
        ) {}

    /// <summary>
    /// Values are stored as given. Callers must validate first; the only other caller passes all
    /// nulls.
    /// </summary>
    private CertificateId(
        X500DistinguishedName? subjectName,
        X500DistinguishedName? issuerName,
        IReadOnlyList<byte>?   serialNumber,
        string?                thumbprint
    )
    {
        _subjectName  = subjectName;
        _issuerName   = issuerName;
        _serialNumber = serialNumber;
        _thumbprint   = thumbprint;
    }

    #endregion


    #region Properties

    /// <summary>
    /// Gets the subject name of this certificate ID. It is a distinguished name for the entity to which this
    /// certificate refers to.
    /// </summary>
    /// <value>
    /// The subject name of this certificate ID or null.
    /// </value>
    /// <remarks>
    /// <b>Note:</b> The subject and issuer names of X.509 certificates are encoded as distinguished name strings
    /// according to RFC 2253 or its updated version RFC 4514. To parse the names use <see
    /// cref="X500DistinguishedName"/>.
    /// </remarks>
    public X500DistinguishedName? SubjectName
    {
        get => _subjectName;
    }

    /// <summary>
    /// Gets the issuer name of this certificate ID. It is a distinguished name for the certification authority (CA)
    /// that signed this certificate.
    /// </summary>
    /// <value>
    /// The issuer name of this certificate or null.
    /// </value>
    /// <remarks>
    /// <b>Note:</b> The subject and issuer names of X.509 certificates are encoded as distinguished name strings
    /// according to RFC 2253 or its updated version RFC 4514. To parse the names use <see
    /// cref="X500DistinguishedName"/>.
    /// </remarks>
    public X500DistinguishedName? IssuerName
    {
        get => _issuerName;
    }

    /// <summary>
    /// Gets or sets the serial number of this certificate ID. Serial numbers are assigned to X.509 certificates by the CA
    /// and must be unique within each CA. The serial number is specified using big endian byte order.
    /// </summary>
    /// <value>
    /// The serial number of this certificate ID or null.
    /// </value>
    public IReadOnlyList<byte>? SerialNumber
    {
        get => _serialNumber;
        // The init accessor validates too, so an object initializer or a with expression cannot
        // store an unnormalized serial. An empty sequence becomes null.
        init => _serialNumber = ValidatedSerialNumber(value);
    }

    /// <summary>
    /// Gets the optional thumbprint of this certificate ID. The thumbprint is a cryptographic hash of the X.509
    /// certificate encoded as a hexadecimal number.
    /// </summary>
    /// <value>
    /// The thumbprint of this certificate ID or null.
    /// </value>
    public string? Thumbprint
    {
        get => _thumbprint;
        // Null is allowed, but an empty or whitespace thumbprint throws, the same as in New.
        init => _thumbprint = ValidatedThumbprint(value);
    }

    #endregion


    #region Methods

    /// <summary>
    /// Gets the common name (CN) of the subject name which identifies the entity to which this certificate ID refers
    /// to.
    /// </summary>
    /// <returns> The common name of the subject name of this certificate ID or null. </returns>
    public string? GetSubjectCommonName()
    {
        X500DistinguishedName? subjectName = SubjectName;
        // A missing subject returns null before the helper is called.
        if (subjectName == null) { return null; }
        return CertificateHelper.GetCommonName(subjectName);
    }

    /// <summary>
    /// Returns the serial number of this certificate ID as a big-endian hexstring.
    /// </summary>
    /// <returns> The serial number of this certificate ID as a hex string or null. </returns>
    public string? GetSerialNumberAsHexString()
    {
        if (SerialNumber == null) { return null; }
        return ToHexString(SerialNumber);
    }

    /// <summary>
    /// Determines if the passed certificate ID matches this certificate ID. 
    /// </summary>
    /// <param name="certificateId"> The certificate ID to match against. </param>
    /// <returns> True, if both certificate IDs match. </returns>
    /// <remarks>
    /// The method returns true if this certificate does not evaluate a particular element of the certificate ID. In
    /// that case it can match any value of the associated element.
    /// </remarks>
    public bool MatchesCertificateId(CertificateId certificateId)
    {
        // null fields mean do not compare
        if (SubjectName == null ||
            CertificateHelper.MatchDistinguishedName(certificateId.SubjectName, SubjectName))
        {
            // Each part is checked only when this instance sets it, so a null part here matches
            // anything. This instance's names are the base templates that the other's names must
            // contain. The check is one-sided: a.MatchesCertificateId(b) can be true while
            // b.MatchesCertificateId(a) is false.
            if (IssuerName == null ||
                CertificateHelper.MatchDistinguishedName(certificateId.IssuerName, IssuerName))
            {
                // When this instance sets a serial, the other must set one too. The comparison
                // uses the stored list's Equals, and the validators store a ValueArray whenever a
                // serial is set.
                if (SerialNumber == null ||
                    certificateId.SerialNumber != null && SerialNumber.Equals(certificateId.SerialNumber))
                {
                    if (Thumbprint == null ||
                        CertificateHelper.CompareThumbprint(Thumbprint, certificateId.Thumbprint) == 0)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Determines if the passed X.509 certificate matches this certificate ID.
    /// </summary>
    /// <param name="certificate"> The certificate to match against. </param>
    /// <returns> True, if the certificate matches. </returns>
    /// <remarks>
    /// The method returns true if this certificate does not evaluate a particular element of the certificate ID. In
    /// that case it can match any value of the associated element.
    /// </remarks>
    public bool MatchesCertificate(X509Certificate2 certificate)
    {
        // A null certificate throws ArgumentNullException from FromCertificate.
        return MatchesCertificateId(FromCertificate(certificate));
    }

    /// <summary>
    /// Unlike MatchesCertificateId, null parts here are values, not wildcards: a null serial equals
    /// only a null serial. Each part uses the same helper as GetHashCode, so equal values hash
    /// equal.
    /// </summary>
    public bool Equals(CertificateId other)
        => CertificateHelper.CompareDistinguishedName(SubjectName, other.SubjectName) == 0
        && CertificateHelper.CompareDistinguishedName(IssuerName, other.IssuerName) == 0
        && object.Equals(SerialNumber, other.SerialNumber)
        && CertificateHelper.CompareThumbprint(Thumbprint, other.Thumbprint) == 0;

    public override int GetHashCode()
    {
        // The names and thumbprint are hashed with the helpers that Equals compares them with. The
        // serial uses the list's own hash, matching object.Equals in Equals. Change both methods
        // together.
        var hash = HashCodeBuilder.Create();

        hash = hash.AddHashCodes(
            // DN hash codes
            CertificateHelper.GetDistinguishedNameHashCode(SubjectName),
            CertificateHelper.GetDistinguishedNameHashCode(IssuerName),

            SerialNumber?.GetHashCode() ?? 0,
            CertificateHelper.GetThumbprintHashCode(Thumbprint)
        );

        return hash.GetHashCode();
    }

    public override string ToString()
    {
        // Missing names print as empty quotes, and a missing serial or thumbprint prints as null.
        // A serial of 0x0A, 0xFF prints as 0aff.
        return
            $"(SubjectName: \"{SubjectName?.Name}\", IssuerName: \"{IssuerName?.Name}\", SerialNumber: {GetSerialNumberAsHexString() ?? "null"}, Thumbprint: {Thumbprint ?? "null"})";
    }


    #region IComparable

    /// <summary>
    /// Parts are ordered subject, issuer, serial, thumbprint, and the first nonzero result decides.
    /// Equals uses its own checks, so keep both using the same helpers so that a result of 0 agrees
    /// with Equals.
    /// </summary>
    public int CompareTo(CertificateId other)
    {
        int result = CertificateHelper.CompareDistinguishedName(SubjectName, other.SubjectName);
        if (result == 0)
        {
            result = CertificateHelper.CompareDistinguishedName(IssuerName, other.IssuerName);
            if (result == 0)
            {
                // serial numbers are compared using the big endian byte arrays
                result = CertificateHelper.CompareSerialNumber(SerialNumber, other.SerialNumber);
                if (result == 0)
                {
                    result = CertificateHelper.CompareThumbprint(Thumbprint, other.Thumbprint);
                }
            }
        }
        return result;
    }

    public int CompareTo(object? other)
    {
        // A null argument returns -1, so an instance sorts before null. Any other type throws
        // ArgumentException.
        if (other == null) { return -1; }
        if (other is not CertificateId objectId)
            throw new ArgumentException("Object must be of type 'CertificateId'");
        return CompareTo(objectId);
    }

    #endregion

    #endregion


    #region Operators

    public static bool    operator ==(CertificateId a, CertificateId b) => a.Equals(b);
    public static bool    operator !=(CertificateId a, CertificateId b) => !a.Equals(b);
    public override bool Equals(object?       other) => other is CertificateId val && Equals(val);

    #endregion


    #region Implementation

    /// <summary>
    /// Converts a big-endian byte array into a string in a hexadecimal format.
    /// </summary>
    /// <param name="bytes"> The input byte array in big-endian format. </param>
    /// <returns> The hexstring. </returns>
    private static string ToHexString(IEnumerable<byte> bytes) => BitConverter.ToString(bytes.ToArray()).Replace("-", "").ToLowerInvariant();

    private static X500DistinguishedName? ValidatedSubjectName(X500DistinguishedName? value)
    {
        if (value == null) return null;
        // Names are stored normalized so that equality, hashing and ordering all see one form.
        return CertificateHelper.WithNormalizedName(value);
    }

    private static X500DistinguishedName? ValidatedIssuerName(X500DistinguishedName? value)
    {
        if (value == null) return null;
        return CertificateHelper.WithNormalizedName(value);
    }

    /// <summary>
    /// No serial and an empty serial collapse to the same null value.
    /// </summary>
    private static ValueArray<byte>? ValidatedSerialNumber(IEnumerable<byte>? value)
        => value?.Any() == true ? value.ToValueArray() : null;

    private static string? ValidatedThumbprint(string? value)
    {
        // Only empty or whitespace text is rejected. The value is stored unchanged, and later
        // comparisons go through CompareThumbprint.
        return Arguments.ThrowIf(value, _ => value != null && string.IsNullOrWhiteSpace(value), "thumbprint", "Thumbprint cannot be empty or whitespace");
    }

    #endregion
}
