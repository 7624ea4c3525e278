/*
 * Sets out how CertificateId compares with other ids. MatchesCertificateId reads the receiver's
 * names as templates that another id has to fit. Equality and hash codes treat null parts as
 * values and ignore blanks in names and case in thumbprints. CompareTo orders ids by their parts.
 * Empty serials are stored as null.
 */
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Security.Certificates;
using Xunit;

namespace Ixdalin.Tests;

public class CertificateIdTests
{
    /// <summary>
    /// Turns null into a missing name, so each case can leave the subject or issuer unset.
    /// </summary>
    private static X500DistinguishedName? Dn(string? name) => name is null ? null : new(name);

    /// <summary>
    /// Rows 1–3: a template with no names matches any id; "CN=a" fits "CN=a, O=b", but "CN=a, O=b"
    /// does not fit "CN=a". Row 6: a template subject fails against an id with none.
    /// </summary>
    [Theory]
    [InlineData(null, null, "CN=a", "CN=b", true)]
    [InlineData("CN=a", null, "CN=a, O=b", "CN=x", true)]
    [InlineData("CN=a, O=b", null, "CN=a", "CN=x", false)]
    [InlineData("CN=a", "CN=r", "CN=a", "CN=r, O=x", true)]
    [InlineData("CN=a", "CN=r", "CN=a", "CN=s", false)]
    [InlineData("CN=a", null, null, null, false)]
    [InlineData("OU=A", null, "OU=A, OU=B", null, true)]
    [InlineData("OU=B", null, "OU=A, OU=B", null, false)]
    [InlineData("CN=a", null, "CN=A", null, false)]
    public void MatchesCertificateIdTakesThisIdsNamesAsTemplates(string? subject, string? issuer, string? otherSubject, string? otherIssuer, bool matches)
    {
        Assert.Equal(matches, CertificateId.New(Dn(subject), Dn(issuer)).MatchesCertificateId(CertificateId.New(Dn(otherSubject), Dn(otherIssuer))));
    }

    /// <summary>
    /// The receiver has no names, so only its serial and thumbprint decide. A thumbprint matches
    /// without case, while a serial must have the same bytes in the same order.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1, 2 }, "AB", new byte[] { 1, 2 }, "ab", true)]
    [InlineData(new byte[] { 1, 2 }, null, null, "ab", false)]
    [InlineData(new byte[] { 1, 2 }, null, new byte[] { 2, 1 }, null, false)]
    [InlineData(null, "AB", new byte[] { 1 }, "AC", false)]
    public void MatchesCertificateIdComparesSerialAndThumbprintWhenSet(byte[]? serial, string? thumbprint, byte[]? otherSerial, string? otherThumbprint, bool matches)
    {
        var id = CertificateId.New(null, null, serial, thumbprint);

        Assert.Equal(matches, id.MatchesCertificateId(CertificateId.New(Dn("CN=a"), null, otherSerial, otherThumbprint)));
    }

    [Fact]
    public void EqualsTreatsNullPartsAsValues()
    {
        var template = CertificateId.New(Dn("CN=a"), null);
        var full = CertificateId.New(Dn("CN=a"), Dn("CN=r"), [1, 2], "AB");

        Assert.True(template.MatchesCertificateId(full));
        // A template can match a fuller id without being equal to it, since equality counts a null
        // issuer, serial or thumbprint as a value of its own.
        Assert.NotEqual(template, full);
        // "CN = a" equals "CN=a" and "AB" equals "ab", and the hash codes agree as well, so such
        // ids land together in hash-based collections.
        Assert.Equal(full, CertificateId.New(Dn("CN = a"), Dn("CN=r"), [1, 2], "ab"));
        Assert.Equal(full.GetHashCode(), CertificateId.New(Dn("CN = a"), Dn("CN=r"), [1, 2], "ab").GetHashCode());
    }

    [Fact]
    public void CompareToOrdersBySubjectThenIssuerWithNullsLast()
    {
        var a = CertificateId.New(Dn("CN=a"), Dn("CN=s"));

        // The subject decides first: a is before CN=b even though its issuer CN=s sorts after
        // CN=r.
        Assert.True(a.CompareTo(CertificateId.New(Dn("CN=b"), Dn("CN=r"))) < 0);
        Assert.True(a.CompareTo(CertificateId.New(Dn("CN=a"), Dn("CN=r"))) > 0);
        // A set issuer sorts before a null one. In the same way, an id without a serial sorts
        // after one that has a serial.
        Assert.True(a.CompareTo(CertificateId.New(Dn("CN=a"), null)) < 0);
        Assert.True(a.CompareTo(CertificateId.New(Dn("CN=a"), Dn("CN=s"), [1])) > 0);
        // A null id sorts after a real one, so the result is -1. Any argument that is not a
        // CertificateId throws.
        Assert.Equal(-1, a.CompareTo(null));
        Assert.Throws<ArgumentException>(() => a.CompareTo("CN=a"));
    }

    [Fact]
    public void EmptySerialsBecomeNull()
    {
        var id = CertificateId.New(Dn("CN=a"), null, []);

        Assert.Null(id.SerialNumber);
        // Through `with` an empty serial becomes null as well, and a thumbprint that is only
        // blanks is refused.
        Assert.Null((CertificateId.New(Dn("CN=a"), null, [1]) with { SerialNumber = [] }).SerialNumber);
        Assert.Throws<ArgumentException>(() => CertificateId.New(Dn("CN=a"), null, null, " "));
    }
}
