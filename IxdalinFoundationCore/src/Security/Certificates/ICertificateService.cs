/*
 * Declares the certificate work of the program: finding and removing certificates in an X509Store
 * by CertificateId, making serial numbers, creating the keys behind root and server certificates,
 * creating those certificates and installing them. Every method returns a Result whose failure is
 * a CertificateServiceException. Key creation and certificate creation each come in a CNG form
 * built on CngKey and a CSP form built on RSACryptoServiceProvider. A key from one of the
 * create-key methods has the type that the matching CreateRootCertificate or
 * CreateServerCertificate overload takes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Certificate operations on stores and keys, as <see cref="CertificateService"/> performs them.
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// The optional predicate, null by default, is a further test on each certificate besides the
    /// CertificateId.
    /// </summary>
    Result<X509Certificate2[], CertificateServiceException> FindCertificates(X509Store store, CertificateId certificateId, Func<X509Certificate2, bool>? additionalConstraints = null);

    /// <summary>
    /// The serial comes back as a read-only byte list, which fits the IEnumerable&lt;byte&gt;
    /// serialNumber parameter of CreateServerCertificate.
    /// </summary>
    Result<IReadOnlyList<byte>, CertificateServiceException> CreateSerialNumber();

    /// <summary>
    /// Key creation is handed an ICryptoKeyService rather than holding one, so the caller chooses
    /// which key service does the key work; overwrite is passed for a key name that is already
    /// taken.
    /// </summary>
    Result<CngKey, CertificateServiceException> CreateServerCertificateCngKey(ICryptoKeyService cryptoKeyService, string keyName, bool overwrite, CngExportPolicies exportPolicy);

    Result<RSACryptoServiceProvider, CertificateServiceException> CreateServerCertificateCspKey(ICryptoKeyService cryptoKeyService, string keyName, bool overwrite, bool exportable);

    Result<CngKey, CertificateServiceException> CreateRootCertificateCngKey(ICryptoKeyService cryptoKeyService, string keyName, bool overwrite, CngExportPolicies exportPolicy);

    Result<RSACryptoServiceProvider, CertificateServiceException> CreateRootCertificateCspKey(ICryptoKeyService cryptoKeyService, string keyName, bool overwrite, bool exportable);

    Result<X509Certificate2, CertificateServiceException> CreateRootCertificate(CngKey cngKey, X500DistinguishedName issuerName, DateTimeOffset notBefore, DateTimeOffset notAfter);

    Result<X509Certificate2, CertificateServiceException> CreateRootCertificate(RSACryptoServiceProvider cspKey, X500DistinguishedName issuerName, DateTimeOffset notBefore, DateTimeOffset notAfter);

    /// <summary>
    /// Besides its own key, a server certificate takes the root certificate, its subject
    /// alternative names and a serial number.
    /// </summary>
    Result<X509Certificate2, CertificateServiceException> CreateServerCertificate(X509Certificate2 rootCertificate, CngKey cngKey, X500DistinguishedName subjectName, IEnumerable<string> subjectAlternativeNames, IEnumerable<byte> serialNumber, DateTimeOffset notBefore, DateTimeOffset notAfter);

    Result<X509Certificate2, CertificateServiceException> CreateServerCertificate(X509Certificate2 rootCertificate, RSACryptoServiceProvider cspKey, X500DistinguishedName subjectName, IEnumerable<string> subjectAlternativeNames, IEnumerable<byte> serialNumber, DateTimeOffset notBefore, DateTimeOffset notAfter);

    Result<Unit, CertificateServiceException> InstallCertificate(X509Store store, X509Certificate2 certificate, bool exportCertificateWithPrivateKey);

    /// <summary>
    /// Uses the same CertificateId and optional predicate as FindCertificates.
    /// </summary>
    Result<Unit, CertificateServiceException> UninstallCertificates(X509Store store, CertificateId certificateId, Func<X509Certificate2, bool>? additionalConstraints = null);
}
