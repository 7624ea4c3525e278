using Ixdalin.Foundation.Core;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Security.Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Ixdalin.Vms.Installer.Utility;

// NOTE: Legacy certificates must also be removed on client systems because the (supported)
//       combination VMS Server v11, VMS Client v10 is valid.

internal sealed partial class Commands
{
    /// <summary>
    /// Descriptor for keys created under the bare name "IxdalinVms" with the legacy provider type,
    /// so the legacy cleanup and uninstall can delete that key as well as the current legacy key.
    /// </summary>
    private static readonly ServerCertificateDescriptor IxdalinVmsLegacyOld = KnownCertificateDescriptors.IxdalinVmsLegacy with { KeyInfo = KnownCertificateDescriptors.IxdalinVmsLegacy.KeyInfo with { Id = new("IxdalinVms", KnownCertificateDescriptors.IxdalinVmsLegacy.KeyInfo.Id.ProviderType) } };

    // VerificationTime is evaluated once during construction as a workaround for the problem that deleting a
    // certificate seems to invalidate the chain engine of the Windows crypto API which would make chain
    // building unnecessarily slow.
    public Commands(DelegateLogger logger, ICertificateService certificateService, ICryptoKeyService cryptoKeyService)
    {
        // Captured once so every validity check and chain build in this run uses the same instant,
        // even when a step takes long or runs after a deletion.
        VerificationTime = DateTime.UtcNow;

        Context = new(logger, certificateService, cryptoKeyService);
    }

    private DateTime VerificationTime { get; }
    private CertificateDescriptor.Context Context { get; }

    public bool InstallClient()
    {
        UninstallLegacyClientMachineCertificates();

        return true;
    }

    public bool InstallServer()
    {
        // Legacy and invalid certificates are removed first, so the create-or-rotate calls below
        // neither find nor keep them.
        UninstallLegacyServerMachineCertificates();

        UninstallInvalidServerMachineCertificates();

        // Install the VMS Root certificate. Note that the Root certificate is never rotated so that
        // the server certificate chain can go through root certificate update phases.
        if (InstallServerMachineRootCertificate(KnownCertificateDescriptors.BvmsRoot) is not { } serverMachineRootCertificate)
        {
            // Without a root certificate the server certificate cannot be signed, so setup stops
            // here.
            return false;
        }

        // Remove obsolete root certificates. The purpose of this call is to uninstall redundant root certificates
        // with same issuer name as the installed root certificate.
        UninstallObsolete(KnownCertificateDescriptors.BvmsRoot, serverMachineRootCertificate);

        // Delete stale CNG keys shadowing the CSP keys of the machine root certificate.
        DeleteStaleShadowingCngKey(KnownCertificateDescriptors.BvmsRoot, serverMachineRootCertificate);

        // Install the server certificate that is used for signing it with the Root certificate.
        // All other certificates issued by BVMS are signed with this certificate.
        // The "IxdalinVms" certificate is the only certificate that is (optionally) rotated upon update.
        // See InstallServerMachineServerCertificate for more details.
        if (InstallServerMachineServerCertificate(serverMachineRootCertificate, KnownCertificateDescriptors.IxdalinVms) is not { } serverMachineServerCertificate)
        {
            // Obsolete-certificate and CNG key cleanup for the server certificate only runs once a
            // certificate to keep exists.
            return false;
        }

        // Remove obsolete server certificates. The purpose of this call is to uninstall redundant server certificates
        // with same issuer name as the installed server certificate (i.e., "IxdalinVms").
        UninstallObsolete(KnownCertificateDescriptors.IxdalinVms, serverMachineServerCertificate);

        // Delete stale CNG keys shadowing the CSP keys of the machine server certificate.
        DeleteStaleShadowingCngKey(KnownCertificateDescriptors.IxdalinVms, serverMachineServerCertificate);

        return true;
    }

    public bool Uninstall()
    {
        Context.Logger.LogInfo("*** Uninstalling all certificates, associated keys, and registry entries ***");

        // Every step runs even if an earlier one fails; the array collects each result so a single
        // failure still makes the whole uninstall report failure.
        bool[] results =
        [
            UninstallCertificate(KnownCertificateDescriptors.BvmsRoot),
            DeleteKey(KnownCertificateDescriptors.BvmsRoot),
            UninstallCertificate(KnownCertificateDescriptors.IxdalinVms),
            DeleteKey(KnownCertificateDescriptors.IxdalinVms),

            UninstallCertificate(KnownCertificateDescriptors.BvmsRootLegacy),
            UninstallCertificate(KnownCertificateDescriptors.IxdalinVmsLegacy),
            DeleteKey(KnownCertificateDescriptors.IxdalinVmsLegacy),
            DeleteKey(IxdalinVmsLegacyOld),

            UninstallCertificate(KnownCertificateDescriptors.BvmsAuthLegacy),
            DeleteKey(KnownCertificateDescriptors.BvmsAuthLegacy),
            UninstallCertificate(KnownCertificateDescriptors.BvmsLprServer),
            DeleteKey(KnownCertificateDescriptors.BvmsLprServer)
        ];

        // True only when every removal and key deletion succeeded.
        return results.All(success => success);
    }

    // ReSharper disable once InconsistentNaming
    private bool UninstallLegacyClientMachineCertificates()
    {
        Context.Logger.LogInfo("*** Uninstalling legacy client machine certificates ***");

        // Client setup removes only certificates; keys are left in place.
        bool[] results =
        [
            UninstallCertificate(KnownCertificateDescriptors.BvmsRoot),
            UninstallCertificate(KnownCertificateDescriptors.BvmsRootLegacy)
        ];

        return results.All(success => success);
    }

    private bool UninstallInvalidServerMachineCertificates()
    {
        Context.Logger.LogInfo("*** Uninstalling invalid server machine certificates ***");

        bool[] results =
        [
            UninstallInvalid(KnownCertificateDescriptors.BvmsLprServer)
        ];

        return results.All(success => success);
    }

    // ReSharper disable once InconsistentNaming
    private bool UninstallLegacyServerMachineCertificates()
    {
        Context.Logger.LogInfo("*** Uninstalling legacy server machine certificates ***");

        // Each certificate is matched exactly by subject and issuer so that only the old-style
        // certificates are removed, not current ones that share an identifier but carry a
        // different issuer.
        bool[] results =
        [
            UninstallCertificate(KnownCertificateDescriptors.BvmsRootLegacy, MatchCertificateExactlyBy(
                KnownCertificateDescriptors.BvmsRootLegacy.CertificateInfo.Id.SubjectName,
                KnownCertificateDescriptors.BvmsRootLegacy.CertificateInfo.Id.IssuerName)),
            UninstallCertificate(KnownCertificateDescriptors.IxdalinVmsLegacy, MatchCertificateExactlyBy(
                KnownCertificateDescriptors.IxdalinVmsLegacy.CertificateInfo.Id.SubjectName,
                KnownCertificateDescriptors.IxdalinVmsLegacy.CertificateInfo.Id.IssuerName)),
            DeleteKey(KnownCertificateDescriptors.IxdalinVmsLegacy),
            DeleteKey(IxdalinVmsLegacyOld),

            UninstallCertificate(KnownCertificateDescriptors.BvmsRoot, MatchCertificateExactlyBy(
                KnownCertificateDescriptors.BvmsRoot.CertificateInfo.Id.SubjectName,
                KnownCertificateDescriptors.BvmsRoot.CertificateInfo.Id.IssuerName)),
            UninstallCertificate(KnownCertificateDescriptors.IxdalinVms, MatchCertificateExactlyBy(
                KnownCertificateDescriptors.IxdalinVms.CertificateInfo.Id.SubjectName,
                KnownCertificateDescriptors.IxdalinVms.CertificateInfo.Id.IssuerName)),

            UninstallCertificate(KnownCertificateDescriptors.BvmsAuthLegacy),
            DeleteKey(KnownCertificateDescriptors.BvmsAuthLegacy)
        ];

        // The return value is ignored by InstallServer, so a failed legacy cleanup does not stop
        // the installation.
        return results.All(success => success);
    }

    private X509Certificate2? InstallServerMachineRootCertificate(RootCertificateDescriptor certificateDescriptor)
    {
        Context.Logger.LogInfo($"*** Installing server machine root certificate '{certificateDescriptor.CertificateInfo.Id}' ***");

        // The VMS Root certificate is never rotated so that the server certificate chain can go through root certificate update phases.
        // OrElseDefaultRef converts a Failure value to null in case of a CertificateServiceException.
        return LogResult(
            certificateDescriptor.CreateOrRotateCertificate(
                Context,
                new CertificateVerificationOptions() { VerificationTime = VerificationTime },
                trustCreation: false))
            .OrElseDefaultRef();
    }

    private X509Certificate2? InstallServerMachineServerCertificate(
            X509Certificate2 rootCertificate,
            ServerCertificateDescriptor certificateDescriptor)
    {
        Context.Logger.LogInfo($"*** Installing server machine server certificate '{certificateDescriptor.CertificateInfo.Id}' ***");

        // The certificateDescriptor.CertificateInfo.Id is optionally rotated which is the only server certificate allowed to rotate.
        // This is because all other server certificates are only signed with this one.
        // OrElseDefaultRef converts a Failure value to null in case of a CertificateServiceException.
        if (LogResult(certificateDescriptor.CreateOrRotateCertificate(
            Context,
            KnownCertificateDescriptors.BvmsRoot,
            rootCertificate,
            Array.Empty<string>(),
            new CertificateVerificationOptions() { VerificationTime = VerificationTime },
            overwrite: false))
            .OrElseDefaultRef() is not { } serverMachineServerCertificate)
        {
            return null;
        }

        // Uninstall certificates that are no longer used. The purpose of this call is to uninstall certificates that
        // have been left untouched by the CreateOrRotateCertificate call above. For example, if this certificate has
        // been renewed in a previous installation then there still may be a certificate with the previous serial
        // number which should no longer be used. While this previous certificate should have become invalid due to its
        // expiration, there are two problems: First, the expiration time is taken from the certificate creation time
        // rather than the time of renewal and, second, invalid certificates cannot be removed by the VMS updater.
        UninstallObsolete(certificateDescriptor, serverMachineServerCertificate);

        return serverMachineServerCertificate;
    }

    private bool UninstallInvalid(CertificateDescriptor certificateDescriptor)
    {
        Context.Logger.LogInfo($"Uninstalling invalid certificates matching '{certificateDescriptor.CertificateInfo.Id}'");

        // Removes every matching certificate that fails validation at VerificationTime; valid ones
        // are left in place.
        return LogResult(
            certificateDescriptor.UninstallCertificates(
                Context,
                CertificatePredicates.Not(CertificatePredicates.IsValid(
                    new() { VerificationTime = VerificationTime }))));
    }

    private bool UninstallObsolete(CertificateDescriptor certificateDescriptor, X509Certificate2 keepCertificate)
    {
        Context.Logger.LogInfo(new StringBuilder()
            .Append("Uninstalling obsolete certificates matching '")
            .Append(certificateDescriptor.CertificateInfo.Id)
            .Append("' (keeping '")
            .Append(keepCertificate.ToLogString())
            .Append("')")
            .ToString());

        // Matches every certificate with the descriptor's identifier except the one with the
        // thumbprint being kept, so exactly one certificate per identifier remains.
        Func<X509Certificate2, bool> IsObsolete(CertificateId id, X509Certificate2 certificate) => CertificatePredicates.And(
            CertificatePredicates.MatchesCertificateId(id),
            CertificatePredicates.Not(CertificatePredicates.HasThumbprint(certificate.Thumbprint)));

        return LogResult(
            certificateDescriptor.UninstallCertificates(
                Context,
                IsObsolete(certificateDescriptor.CertificateInfo.Id, keepCertificate)));
    }

    /// <summary>
    /// A null predicate is passed through as is, and UninstallCertificates decides what it matches.
    /// </summary>
    private bool UninstallCertificate(CertificateDescriptor certificateDescriptor, Func<X509Certificate2, bool>? predicate = null)
    {
        return LogResult(certificateDescriptor.UninstallCertificates(Context, predicate));
    }

    // This function works around the problem that there may exist a CNG key with the same name as the CSP key that
    // was supposed to accompany the certificate. CNG keys always take precedence over CSP keys in case of name
    // collisions. This is especially problematic if the CNG key does NOT accompany the certificate since the
    // certificate can then no longer be used. The whole logic is necessary because the VMS Client and Security
    // applications have historically chosen to create CNG keys, the purpose of which is unclear.
    private bool DeleteStaleShadowingCngKey(CertificateDescriptor certificateDescriptor, X509Certificate2 certificate)
    {
        // Only CSP keys can be shadowed by a CNG key of the same name; a descriptor without key
        // info or with a CNG key has nothing to clean up.
        if (certificateDescriptor.KeyInfo?.Id is not { ProviderType: CryptoKeyProviderType.Csp } keyId)
        {
            return true;
        }

        string cngKeyName = keyId.Name;

        var cngExistsResult = Context.CryptoKeyService.ExistsCngKey(cngKeyName);
        if (!cngExistsResult.IsOk)
        {
            Context.Logger.LogError(cngExistsResult.Failure.NotNull());

            return false;
        }

        // No CNG key with that name means there is nothing shadowing the CSP key.
        if (!cngExistsResult.Value)
        {
            return true;
        }

        var openResult = Context.CryptoKeyService.OpenCngKey(cngKeyName);
        if (!openResult.IsOk)
        {
            Context.Logger.LogError(openResult.Failure.NotNull());

            return false;
        }

        using (CngKey openedKey = openResult.Value)
        using (RSACng cngKey = new(openedKey))
        using (RSA? rsaPublicKey = certificate.GetRSAPublicKey())
        {
            // Equal RSA moduli mean the CNG key is the certificate's own key pair, so deleting it
            // would leave the certificate without its private key. A certificate without an RSA
            // public key never matches, so the CNG key is deleted.
            if (rsaPublicKey is not null && cngKey.ExportParameters(false).Modulus.AsSpan().SequenceEqual(rsaPublicKey.ExportParameters(false).Modulus))
            {
                Context.Logger.LogDebug(new StringBuilder()
                    .Append("The CNG key '").Append(cngKeyName)
                    .Append("' belongs to the certificate ").Append(certificate.ToLogString())
                    .Append(" and is kept")
                    .ToString());

                return true;
            }
        }

        Context.Logger.LogInfo(new StringBuilder()
            .Append("Deleting stale CNG key '").Append(cngKeyName)
            .Append("' shadowing the CSP key of the certificate ").Append(certificate.ToLogString())
            .ToString());

        // Deletion follows disposal of the key handles, so no open handle remains on the key being
        // deleted.
        var deleteResult = Context.CryptoKeyService.DeleteCngKey(cngKeyName);
        if (!deleteResult.IsOk)
        {
            Context.Logger.LogError(deleteResult.Failure.NotNull());

            return false;
        }

        return true;
    }

    private bool DeleteKey(CertificateDescriptor certificateDescriptor)
    {
        return LogResult(certificateDescriptor.DeleteKey(Context));
    }

    /// <summary>
    /// Both names must match; a certificate that matches only by subject, or only by issuer, is not
    /// selected.
    /// </summary>
    private static Func<X509Certificate2, bool> MatchCertificateExactlyBy(X500DistinguishedName subjectName, X500DistinguishedName issuerName)
    {
        return CertificatePredicates.And(
            CertificatePredicates.HasSubjectName(subjectName),
            CertificatePredicates.HasIssuerName(issuerName));
    }
}
