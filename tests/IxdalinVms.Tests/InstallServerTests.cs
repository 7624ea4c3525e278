/*
 * Exercises the certificate descriptors' install, verify, lookup and uninstall steps against the
 * current user's Root and My stores. The constructor builds a context whose logger writes every
 * message into a list that the assertions search. Dispose uninstalls the server certificates and
 * then the root after each test.
 */
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using Xunit;
using static Ixdalin.Tests.TestCertificates;

namespace Ixdalin.Tests;

/// <summary>
/// The steps of install-server that run here, on the CurrentUser stores; what they add is removed again.
/// </summary>
[Collection(ProgramTests.MachineState)]
public class InstallServerTests : IDisposable
{
    private readonly List<string> _log = [];
    private readonly CertificateDescriptor.Context _context;
    /// <summary>
    /// The root descriptor is copied with its store moved to CurrentUser Root and no additional
    /// stores, so install and uninstall touch only that store.
    /// </summary>
    private readonly RootCertificateDescriptor _root = KnownCertificateDescriptors.BvmsRoot with
    {
        CertificateInfo = CertificateInfo.New(KnownCertificateDescriptors.BvmsRoot.CertificateInfo.Id, new StoreInfo(StoreLocation.CurrentUser, StoreName.Root)),
        AdditionalInstallStores = [],
        AdditionalUninstallStores = []
    };
    private readonly ServerCertificateDescriptor _server = KnownCertificateDescriptors.IxdalinVms with
    {
        CertificateInfo = CertificateInfo.New(KnownCertificateDescriptors.IxdalinVms.CertificateInfo.Id, new StoreInfo(StoreLocation.CurrentUser, StoreName.My))
    };

    public InstallServerTests()
    {
        // Serves all four log levels; a null message is stored as empty so the StartsWith and
        // Contains checks on the list never see null.
        void Log(Exception? exception, string? message) => _log.Add(message ?? string.Empty);
        var logger = new DelegateLogger(LogLevel.Debug, Log, Log, Log, Log);
        _context = new(logger, new CertificateService(logger), new CryptoKeyService(logger));
    }

    public void Dispose()
    {
        Ok(_server.UninstallCertificates(_context));
        Ok(_root.UninstallCertificates(_context));
    }

    [Fact]
    public void RootAndServerCertificatesAreMatchedInstalledVerifiedAndKeptSingle()
    {
        var root = CreateRoot();
        // Two hours old, so the server created later with the default of one hour counts as the
        // newer one.
        var server = CreateServer(root, ["host1"], hoursOld: 2);
        Assert.True(_root.CertificateInfo.Id.MatchesCertificate(root));
        Assert.True(_server.CertificateInfo.Id.MatchesCertificate(server));

        Ok(_server.InstallCertificate(_context, server, true));
        // Installing the same certificate a second time is what produces the "is already
        // installed" message asserted next.
        Ok(_server.InstallCertificate(_context, server, true));
        Assert.Contains(_log, message => message.StartsWith("A certificate") && message.Contains("is already installed"));

        var options = new CertificateVerificationOptions { VerificationTime = DateTime.UtcNow };
        // Verification fails while the signing root is absent from the Root store and succeeds
        // once it is installed.
        Assert.False(Ok(server.VerifyCertificate(options)).Success);
        Ok(_root.InstallCertificate(_context, root, false));
        Assert.True(Ok(server.VerifyCertificate(options)).Success);

        var newer = CreateServer(root, ["host1"]);
        Ok(_server.InstallCertificate(_context, newer, true));
        // Both servers are installed now, and the lookup returns the newer one.
        Assert.Equal(newer.Thumbprint, Ok(_server.GetValidCertificate(_context, options)).Thumbprint);

        // Removes the certificates that IsObsolete(newer) selects, so only the newer server should
        // remain.
        Ok(_server.UninstallCertificates(_context, CertificatePredicates.IsObsolete(newer)));
        var remaining = Ok(_server.FindCertificates(_context).Single().Value);
        Assert.Equal([newer.Thumbprint], remaining.Select(certificate => certificate.Thumbprint));
    }
}
