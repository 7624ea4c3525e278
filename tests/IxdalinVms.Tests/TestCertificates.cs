using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using Xunit;

namespace Ixdalin.Tests;

/// <summary>
/// Certificates made by CertificateService from CSP keys, as the descriptors have it made.
/// </summary>
internal static class TestCertificates
{
    internal static readonly CertificateService Service = new(DelegateLogger.None);

    private static readonly Lazy<X509Certificate2> SharedRoot = new(CreateRoot);

    internal static X509Certificate2 Root => SharedRoot.Value;

    /// <summary>
    /// A root with the subject that RootCertificateDescriptor.CreateCertificate builds for BvmsRoot.
    /// </summary>
    internal static X509Certificate2 CreateRoot() => Ok(Service.CreateRootCertificate(
        new RSACryptoServiceProvider(2048),
        new X500DistinguishedName($"{KnownCertificateDescriptors.BvmsRoot.CertificateInfo.Id.SubjectName!.Name}, OU={Environment.MachineName}, SerialNumber={Guid.NewGuid()}"),
        DateTimeOffset.UtcNow.AddDays(-1),
        DateTimeOffset.UtcNow.AddYears(1)));

    /// <summary>
    /// A certificate for IxdalinVms signed by the root.
    /// </summary>
    internal static X509Certificate2 CreateServer(X509Certificate2? root = null, string[]? sans = null, byte[]? serialNumber = null, int hoursOld = 1) => Ok(Service.CreateServerCertificate(
        root ?? Root,
        new RSACryptoServiceProvider(2048),
        KnownCertificateDescriptors.IxdalinVms.CertificateInfo.Id.SubjectName!,
        sans ?? [],
        serialNumber ?? Ok(Service.CreateSerialNumber()),
        DateTimeOffset.UtcNow.AddHours(-hoursOld),
        DateTimeOffset.UtcNow.AddDays(30)));

    internal static T Ok<T>(Result<T, CertificateServiceException> result)
    {
        Assert.True(result.IsOk, result.Failure?.ToString());
        return result.Value;
    }
}
