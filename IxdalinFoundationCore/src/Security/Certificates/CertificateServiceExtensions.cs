/*
 * Extends a certificate service to work across several X509 stores at once: each public method
 * opens each listed store itself, hands the open store to the service, and disposes it afterwards.
 * Searching reports one result per distinct store, while install and uninstall keep going after a
 * store fails and fold every failure into one aggregate error.
 */
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

public static class CertificateServiceExtensions
{
    public static IDictionary<StoreInfo, Result<X509Certificate2[], CertificateServiceException>> FindAllCertificates(this
        ICertificateService certificateService, IEnumerable<StoreInfo> storeInfos, CertificateId certificateId,
        Func<X509Certificate2, bool>? predicate = null)
    {
        Arguments.ThrowIfNull(certificateService, nameof(certificateService));

        var allStoreInfos = Arguments.ThrowIfNull(storeInfos, nameof(storeInfos));

        // Distinct drops repeated store entries so ToDictionary does not throw on a duplicate key;
        // three entries naming the same store yield one key. An empty sequence gives an empty
        // dictionary.
        return allStoreInfos
            .Distinct()
            .ToDictionary(storeInfo => storeInfo,
                storeInfo =>
                {
                    try
                    {
                        // The store is opened read-only and disposed when the lambda returns,
                        // after the service has produced its result.
                        using var store = new X509Store(storeInfo.StoreName, storeInfo.StoreLocation);

                        store.Open(OpenFlags.ReadOnly);

                        return certificateService.FindCertificates(store, certificateId, predicate);
                    }
                    catch (Exception error) when (!error.IsCritical())
                    {
                        // Non-critical failures, whether from opening or searching the store,
                        // become that store's failed result; critical exceptions propagate and
                        // abort the whole call.
                        return new CertificateServiceException($"Could not search certificates '{CertificateInfo.New(certificateId, storeInfo)}'", error);
                    }
                });
    }

    public static Result<Unit, CertificateServiceException> InstallCertificate(this ICertificateService certificateService,
        X509Certificate2 certificate, IEnumerable<StoreInfo> storeInfos, bool storePrivateKey)
    {
        Arguments.ThrowIfNull(certificateService, nameof(certificateService));

        Arguments.ThrowIfNull(certificate, nameof(certificate));

        var allStoreInfos = Arguments.ThrowIfNull(storeInfos, nameof(storeInfos));

        var errors = new List<CertificateServiceException>();

        // Stores are processed in order with no de-duplication, and a failing store does not stop
        // the remaining ones.
        foreach (var storeInfo in allStoreInfos)
        {
            InstallCertificate(storeInfo, certificateService, certificate, storePrivateKey)
                .OnFailure(errors.Add);
        }

        // With two failing stores out of three, the result is one exception holding both inner
        // errors; with no stores at all, the call succeeds.
        return errors.Count > 0
            ? new CertificateServiceException("Could not install certificate to all destination stores", errors)
            : Result.Ok<CertificateServiceException>();
    }

    public static Result<Unit, CertificateServiceException> UninstallCertificates(this ICertificateService
        certificateService, CertificateId certificateId, IEnumerable<StoreInfo> storeInfos,
        Func<X509Certificate2, bool>? predicate = null)
    {
        Arguments.ThrowIfNull(certificateService, nameof(certificateService));

        // Rejects the empty identifier before any store is opened.
        Arguments.ThrowIf(certificateId, value => CertificateId.Empty == value, nameof(certificateId),
            "Certificate ID cannot be empty");

        var allStoreInfos = Arguments.ThrowIfNull(storeInfos, nameof(storeInfos));

        var errors = new List<Exception>();

        foreach (var storeInfo in allStoreInfos)
        {
            UninstallCertificates(storeInfo, certificateService, certificateId, predicate)
                .OnFailure(errors.Add);
        }

        return errors.Count > 0
            ? new CertificateServiceException("Could not uninstall certificate from all destination stores", errors)
            : Result.Ok<CertificateServiceException>();
    }

    /// <summary>
    /// Opens one store for writing and delegates the install; an exception from opening or from the
    /// service call becomes a failed result, while a failure the service returns passes through
    /// unchanged.
    /// </summary>
    private static Result<Unit, CertificateServiceException> InstallCertificate(StoreInfo storeInfo, ICertificateService certificateService,
        X509Certificate2 certificate, bool storePrivateKey)
    {
        try
        {
            using var store = new X509Store(storeInfo.StoreName, storeInfo.StoreLocation);

            store.Open(OpenFlags.ReadWrite);

            return certificateService.InstallCertificate(store, certificate, storePrivateKey);
        }
        catch (Exception error) when (!error.IsCritical())
        {
            return new CertificateServiceException($"Failed to open certificate store '{storeInfo}'");
        }
    }

    /// <summary>
    /// Uninstall counterpart of the helper above, with the same read-write opening and error
    /// handling.
    /// </summary>
    private static Result<Unit, CertificateServiceException> UninstallCertificates(StoreInfo storeInfo, ICertificateService certificateService,
        CertificateId certificateId, Func<X509Certificate2, bool>? predicate)
    {
        try
        {
            using var store = new X509Store(storeInfo.StoreName, storeInfo.StoreLocation);

            store.Open(OpenFlags.ReadWrite);

            return certificateService.UninstallCertificates(store, certificateId, predicate);
        }
        catch (Exception error) when (!error.IsCritical())
        {
            return new CertificateServiceException($"Failed to open certificate store '{storeInfo}'");
        }
    }
}
