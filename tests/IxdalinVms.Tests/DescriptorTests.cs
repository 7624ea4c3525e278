/*
 * Checks the descriptor logic of certificates. It covers how validity periods are limited and how
 * required subject alternative names join the verification options. It covers which roots may
 * issue which known descriptors and which names a server descriptor requires. It covers how key
 * deletion and installation fail. The runs share a fixed now and a context whose logger writes
 * nothing.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using Xunit;
using static Ixdalin.Foundation.Core.Security.Certificates.KnownCertificateDescriptors;

namespace Ixdalin.Tests;

public class DescriptorTests
{
    /// <summary>
    /// A fixed instant, so each expected offset can be given in whole days from it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly CertificateDescriptor.Context Context = new(DelegateLogger.None);

    /// <summary>
    /// Row 1: a start 5 days back moves to now, and a 10-day maximum then ends at day 10. Row 3: a
    /// limit at day 5 cuts a maximum that would end at day 12. With no maximum the span is 2190
    /// days. A 5000-day maximum is held to 2190.
    /// </summary>
    [Theory]
    [InlineData(-5, null, 10, 0, 10)]
    [InlineData(2, null, 10, 2, 12)]
    [InlineData(2, 5, 10, 2, 5)]
    [InlineData(null, null, null, 0, 2190)]
    [InlineData(null, null, 5000, 0, 2190)]
    [InlineData(-5, null, null, 0, 2185)]
    public void CalculateValidityDateTimeOffsets(int? startDays, int? limitDays, int? maximumDays, int notBeforeDays, int notAfterDays)
    {
        var (notBefore, notAfter) = CertificateDescriptor.CalculateValidityDateTimeOffsets(
            startDays is { } start ? Now.AddDays(start) : null,
            limitDays is { } limit ? Now.AddDays(limit) : null,
            Now,
            maximumDays is { } maximum ? TimeSpan.FromDays(maximum) : null);

        Assert.Equal(Now.AddDays(notBeforeDays), notBefore);
        Assert.Equal(Now.AddDays(notAfterDays), notAfter);
    }

    /// <summary>
    /// Null required names leave both lists as they are. Required {a} joins the expected list {b}
    /// as {a,b}. With no expected list it goes into the contained one, so {c,a} plus {b} gives
    /// {a,b,c}. With neither list set, the contained list becomes the required {b,a} in its given
    /// order.
    /// </summary>
    [Theory]
    [InlineData(new[] { "b" }, new[] { "c" }, null, new[] { "b" }, new[] { "c" })]
    [InlineData(new[] { "b" }, new[] { "c" }, new[] { "a" }, new[] { "a", "b" }, new[] { "c" })]
    [InlineData(null, new[] { "c", "a" }, new[] { "b" }, null, new[] { "a", "b", "c" })]
    [InlineData(null, null, new[] { "b", "a" }, null, new[] { "b", "a" })]
    public void UpdateWithRequiredSubjectAlternativeNamesMergesIntoOneList(string[]? expected, string[]? contained, string[]? required, string[]? expectedAfter, string[]? containedAfter)
    {
        var options = CertificateDescriptor.UpdateWithRequiredSubjectAlternativeNames(
            new CertificateVerificationOptions { ExpectedSubjectAlternativeNames = expected, ContainsSubjectAlternativeNames = contained },
            required);

        Assert.Equal(expectedAfter, options.ExpectedSubjectAlternativeNames);
        Assert.Equal(containedAfter, options.ContainsSubjectAlternativeNames);
    }

    [Theory]
    [InlineData("CN=a", null)]
    [InlineData(null, "CN=a")]
    [InlineData("CN=a", "CN=b")]
    public void RootDescriptorNeedsEqualSubjectAndIssuer(string? subject, string? issuer)
    {
        var info = CertificateInfo.New(
            CertificateId.New(subject is null ? null : new(subject), issuer is null ? null : new(issuer)),
            new StoreInfo(StoreLocation.CurrentUser, StoreName.Root));

        // A root descriptor needs a subject and an issuer that are both set and equal; each row
        // breaks that rule and is refused when the descriptor is built.
        Assert.Throws<ArgumentException>(() => new RootCertificateDescriptor(info, null, [], [], null));
    }

    [Fact]
    public void RootDescriptorIssuesWhatNamesItsSubjectAsIssuer()
    {
        // Each known root is accepted only for the descriptors shown here with true, so a root and
        // a legacy descriptor do not mix in either direction.
        Assert.True(BvmsRoot.CanIssueCertificatesDescribedBy(IxdalinVms));
        Assert.False(BvmsRoot.CanIssueCertificatesDescribedBy(IxdalinVmsLegacy));
        Assert.True(BvmsRootLegacy.CanIssueCertificatesDescribedBy(IxdalinVmsLegacy));
        Assert.False(VmsRoot.CanIssueCertificatesDescribedBy(IxdalinVms));
    }

    [Fact]
    public void ServerDescriptorRequiresItsNameAndTheHostsOnlyWhenAsked()
    {
        // Descriptors that do not ask for required names return null, not an empty list.
        Assert.Null(IxdalinVms.GetRequiredSubjectAlternativeNames());
        Assert.Null(VmsClient.GetRequiredSubjectAlternativeNames());

        var names = VmsLeaf.GetRequiredSubjectAlternativeNames();

        // VmsLeaf requires its own name, the host's name and the IPv4 loopback address.
        Assert.Contains("VmsLeaf", names!);
        Assert.Contains(Dns.GetHostName(), names!);
        Assert.Contains(IPAddress.Loopback.ToString(), names!);
    }

    [Fact]
    public void DeleteKeyWithoutKeyInfoFails()
    {
        // BvmsRootLegacy has no key info, so the deletion fails as a Result instead of throwing.
        var result = BvmsRootLegacy.DeleteKey(Context);

        Assert.False(result.IsOk);
        Assert.Equal("No key info available", result.Failure.Message);
    }

    [Fact]
    public void InstallCertificateRefusesACertificateOfAnotherId()
    {
        // The test root certificate does not match the IxdalinVms id, so the installation is
        // refused before it reaches the store.
        var result = IxdalinVms.InstallCertificate(Context, TestCertificates.Root, true);

        Assert.False(result.IsOk);
        Assert.Contains("does not match", result.Failure.Message);
    }
}
