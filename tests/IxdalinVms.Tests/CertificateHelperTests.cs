/*
 * Pins down the certificate helpers by their results: the order in which certificates are ranked,
 * distinguished name cleanup, serial number byte order, and the normalizing, building, reading and
 * checking of subject alternative names. Certificates come from the shared TestCertificates
 * builders.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Security.Certificates;
using Xunit;
using static Ixdalin.Tests.TestCertificates;

namespace Ixdalin.Tests;

public class CertificateHelperTests
{
    [Fact]
    public void CompareCertificatesPutsTheNewestFirstAndNullsLast()
    {
        var older = CreateServer(hoursOld: 3);
        var newer = CreateServer(hoursOld: 2);

        // A negative result puts the first argument first, so the newer certificate sorts ahead of
        // the older one.
        Assert.True(CertificateHelper.CompareCertificates(newer, older) < 0);
        Assert.True(CertificateHelper.CompareCertificates(older, newer) > 0);
        // A null sorts after any certificate, and two nulls compare equal.
        Assert.True(CertificateHelper.CompareCertificates(older, null) < 0);
        Assert.True(CertificateHelper.CompareCertificates(null, older) > 0);
        Assert.Equal(0, CertificateHelper.CompareCertificates(null, null));
        // OrderCertificates follows the same rule, so the null lands last and the first two items
        // are newer, then older.
        Assert.Equal([newer, older], new[] { older, null!, newer }.OrderCertificates().Take(2));
    }

    [Theory]
    [InlineData("CN = x ,  O = y", "CN=x, O=y")]
    [InlineData("CN=x,O=y", "CN=x, O=y")]
    public void WithNormalizedNameTrimsTheParts(string name, string expected)
    {
        // Blanks around each '=' and ',' are trimmed, and the parts are joined with ", ".
        Assert.Equal(expected, new X500DistinguishedName(name).WithNormalizedName().Name);
    }

    [Theory]
    [InlineData("CN=a, O=b", "a")]
    [InlineData("O=b, CN=a", "a")]
    [InlineData("O=b", null)]
    public void GetCommonNameFindsTheCnPart(string name, string? expected)
    {
        // The CN part is found whether it comes first or later; with no CN the result is null.
        Assert.Equal(expected, new X500DistinguishedName(name).GetCommonName());
    }

    /// <summary>
    /// With false the bytes come back reversed from the order they were given, so {1,2,3} gives
    /// {3,2,1}. With true they keep the given order, and the leading 0x00 of {0x00,0x81} is
    /// dropped, giving {0x81}.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1, 2, 3 }, false, new byte[] { 3, 2, 1 })]
    [InlineData(new byte[] { 1, 2, 3 }, true, new byte[] { 1, 2, 3 })]
    [InlineData(new byte[] { 0x00, 0x81 }, false, new byte[] { 0x81, 0x00 })]
    [InlineData(new byte[] { 0x00, 0x81 }, true, new byte[] { 0x81 })]
    public void GetSerialNumberByteOrder(byte[] serialNumber, bool removeTrailingZeroByte, byte[] expected)
    {
        var certificate = CreateServer(serialNumber: serialNumber);

        Assert.Equal(expected, certificate.GetSerialNumber(removeTrailingZeroByte));
    }

    [Fact]
    public void ToNormalizedSubjectAlternativeNamesDropsBlanksAndDuplicatesAndSorts()
    {
        Assert.Equal(["10.0.0.1", "Host", "z"], CertificateHelper.ToNormalizedSubjectAlternativeNames(["z", " ", "Host", "", "host", "10.0.0.1"]));
    }

    [Fact]
    public void SubjectAlternativeNameExtensionHoldsIpAddressesAndDnsNames()
    {
        // Each name that parses as an IP address, IPv4 or IPv6, becomes an address entry; the rest
        // become DNS names.
        var extension = new X509SubjectAlternativeNameExtension(CertificateService.BuildSubjectAlternativeNameExtension(["host1", "10.1.2.3", "::1"])!.RawData);

        Assert.Equal(["host1"], extension.EnumerateDnsNames());
        Assert.Equal([IPAddress.Parse("10.1.2.3"), IPAddress.IPv6Loopback], extension.EnumerateIPAddresses());
        // An empty list builds no extension at all, so the result is null rather than an empty
        // extension.
        Assert.Null(CertificateService.BuildSubjectAlternativeNameExtension([]));
    }

    [Fact]
    public void GetSubjectAlternativeNamesReadsTheExtensionNormalizedAndSorted()
    {
        var certificate = CreateServer(sans: ["host1", "0:0:0:0:0:0:0:1", "10.1.2.3"]);

        // The long IPv6 form comes back in its short form ::1, and the list is sorted. A
        // certificate without the extension gives an empty list, not null.
        Assert.Equal(["10.1.2.3", "::1", "host1"], certificate.GetSubjectAlternativeNames());
        Assert.Empty(CreateServer().GetSubjectAlternativeNames());
    }

    [Theory]
    [InlineData(new[] { "10.1.2.3", "host1" }, null, true)]
    [InlineData(new[] { "host1" }, null, false)]
    [InlineData(new[] { "host1", "10.1.2.3", "host2" }, null, false)]
    [InlineData(null, new[] { "host1" }, true)]
    [InlineData(null, new[] { "host2" }, false)]
    public void VerifyCertificateChecksTheSubjectAlternativeNames(string[]? expected, string[]? contained, bool success)
    {
        var certificate = CreateServer(sans: ["host1", "10.1.2.3"]);
        // ExpectedSubjectAlternativeNames requires the same set in any order, so a subset or
        // superset fails. ContainsSubjectAlternativeNames only requires its names to be present.
        var options = new CertificateVerificationOptions { ExpectedSubjectAlternativeNames = expected, ContainsSubjectAlternativeNames = contained };

        var result = Ok(certificate.VerifyCertificate(options));

        Assert.Equal(success, result.Success);
        // Success and an empty Problems list go together in every case.
        Assert.Equal(success, result.Problems.Count == 0);
    }

    [Fact]
    public void GetSubjectAlternativeNamesAddsTheHostsNamesAndAddresses()
    {
        // The extra name is kept, and the host's name and both loopback addresses are added.
        var names = CertificateHelper.GetSubjectAlternativeNames(["extra"]);

        Assert.Contains("extra", names);
        Assert.Contains(Dns.GetHostName(), names);
        Assert.Contains("127.0.0.1", names);
        Assert.Contains("::1", names);
        // Normalizing the result again leaves it unchanged, so it is already free of blanks and
        // duplicates and sorted.
        Assert.Equal(CertificateHelper.ToNormalizedSubjectAlternativeNames(names), names);
    }
}
