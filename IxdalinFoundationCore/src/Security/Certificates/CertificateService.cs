using Ixdalin.Foundation.Core.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Net;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
///   Service that allows to work with X509 certificates.
/// </summary>
public sealed class CertificateService : ICertificateService
{
  #region constructor

  /// <summary>
  ///   Constructors a new <see cref="CertificateService"/>.
  /// </summary>
  /// <param name="logger">Logger to use.</param>
  public CertificateService(DelegateLogger logger)
  {
    Logger = logger;
  }

  #endregion

  #region private properties

  private DelegateLogger Logger { get; }

  #endregion

  #region find

  /// <summary>
  /// Finds certificates in a certificate store filtered by their certificate id.
  /// </summary>
  /// <param name="store">Certificate store.</param>
  /// <param name="certificateId">Certificate id used as search pattern.</param>
  /// <param name="additionalConstraints">Optional addition constraint to further limit the search result.</param>
  /// <returns>
  /// The list of certificates matching the provided search pattern.
  /// May be emptyl if no certificate matches.
  /// If the operation fails a <see cref="CertificateServiceException"/> is returned.
  /// </returns>
  public Result<X509Certificate2[], CertificateServiceException> FindCertificates(
    X509Store store,
    CertificateId certificateId,
    Func<X509Certificate2, bool>? additionalConstraints = null)
  {
    Arguments.ThrowIfNull(store, nameof(store));

    StoreInfo storeInfo = StoreInfo.FromStore(store);
    Logger.LogDebug($"Searching store '{storeInfo}' for certificates matching '{certificateId}' (additional constraints: '{ToYesNo(additionalConstraints != null)}')");

    try
    {
      // ToArray runs inside the try so that errors raised while the lazy sequence is enumerated
      // are also caught and returned as a failure.
      return FindCertificatesByCertificateIdImpl(store, certificateId, additionalConstraints).ToArray();
    }
    catch (Exception ex) when (!ex.IsCritical())
    {
      return new CertificateServiceException($"Could not search store '{storeInfo}' for certificates", ex);
    }
  }

  /// <summary>
  /// Implementation used for <see cref="FindCertificatesByCertificateId"/>.
  /// Can be overwritten for testing.
  /// </summary>
  internal FindCertificatesByCertificateId FindCertificatesByCertificateIdImpl { get; } = CertificateHelper.FindCertificates;

  /// <summary>
  /// Function that searches a certificate store for certificates matching a certificate id, subject name and issuer name using indirection.
  /// </summary>
  /// <param name="store">Certificate store.</param>
  /// <param name="certificateId">Certificate id used to search for certificates.</param>
  /// <param name="additionalConstraints">Optional addition constraint to further limit the search result.</param>
  internal delegate IOrderedEnumerable<X509Certificate2> FindCertificatesByCertificateId(
    X509Store store,
    CertificateId certificateId,
    Func<X509Certificate2, bool>? additionalConstraints);

  /// <summary>
  /// Implementation used for <see cref="FindCertificatesBySubjectAndIssuerName"/>.
  /// Can be overwritten for testing.
  /// </summary>
  internal FindCertificatesBySubjectAndIssuerName FindCertificatesBySubjectAndIssuerNameImpl { get; } = CertificateHelper.FindCertificates;

  /// <summary>
  /// Function that searches a certificate store for certificates matching a subject name and issuer name using indirection.
  /// </summary>
  /// <param name="store">Certificate store.</param>
  /// <param name="subjectName">Subject name used to search for certificates.</param>
  /// <param name="issuerName">Issuer name used to search for certificates.</param>
  /// <param name="additionalConstraints">Optional addition constraint to further limit the search result.</param>
  internal delegate IOrderedEnumerable<X509Certificate2> FindCertificatesBySubjectAndIssuerName(
    X509Store store,
    X500DistinguishedName subjectName,
    X500DistinguishedName issuerName,
    Func<X509Certificate2, bool>? additionalConstraints);

  /// <summary>
  /// Implementation used for <see cref="FindCertificatesBySubjectAndIssuerCommonName"/>.
  /// Can be overwritten for testing.
  /// </summary>
  internal FindCertificatesBySubjectAndIssuerCommonName FindCertificatesBySubjectAndIssuerCommonNameImpl { get; } = CertificateHelper.FindCertificates;

  /// <summary>
  /// Function that searches a certificate store for certificates matching a subject common name and issuer common name using indirection.
  /// </summary>
  /// <param name="store">Certificate store.</param>
  /// <param name="subjectCommonName">Subject common name used to search for certificates.</param>
  /// <param name="issuerCommonName">Issuer common name used to search for certificates.</param>
  /// <param name="additionalConstraints">Optional addition constraint to further limit the search result.</param>
  internal delegate IOrderedEnumerable<X509Certificate2> FindCertificatesBySubjectAndIssuerCommonName(
    X509Store store,
    string subjectCommonName,
    string issuerCommonName,
    Func<X509Certificate2, bool>? additionalConstraints);

  private static string ToYesNo(bool value)
  {
    return value ? "YES" : "NO";
  }

  #endregion

  #region create serial number

  /// <summary>
  ///   Creates a new random serial number for a X509 certificate.
  /// </summary>
  /// <returns>
  /// The byte array containing the serial number consisting of 16 bytes.
  /// </returns>
  public Result<IReadOnlyList<byte>, CertificateServiceException> CreateSerialNumber()
  {
    // A new GUID supplies 16 random bytes, which are used directly as the serial number.
    return Guid.NewGuid().ToByteArray();
  }

  #endregion

  #region create server certificate keys

  /// <summary>
  /// Create a CNG key for a server certificate with provided name.
  /// </summary>
  /// <param name="cryptoKeyService">Crypto key service to be used.</param>
  /// <param name="keyName">Unique name of the key.</param>
  /// <param name="overwrite">
  ///   If true, an existing key is deleted. If false an exception is thrown if a key of the same name is already present.
  /// </param>
  /// <param name="exportPolicy">Defines if and how the Key will be allowed to be exported as per BSI TR-02102-1, Chapter 5.1.1.</param>
  /// <returns>Returns the key; otherwise a <see cref="CertificateServiceException"/>.</returns>
  /// <exception cref="ArgumentNullException">Is thrown in case a certificate null or empty value is provided.</exception>
  public Result<CngKey, CertificateServiceException> CreateServerCertificateCngKey(
    ICryptoKeyService cryptoKeyService,
    string keyName,
    bool overwrite,
    CngExportPolicies exportPolicy)
  {
    Arguments.ThrowIfNull(cryptoKeyService, nameof(cryptoKeyService));
    Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

    Logger.LogDebug($"Creating server certificate CNG key '{keyName}'");

    // Server keys are 3072-bit RSA with every CNG usage, so the same key can sign and decrypt
    // during TLS key exchange.
    return cryptoKeyService
      .CreateCngKey(
        keyName,
        3072,
        CngKeyUsages.AllUsages,
        CreateServerCertificateKeySecurity(),
        overwrite,
        exportPolicy)
      .MapFailure(ex => new CertificateServiceException($"Could not create server certificate CNG key '{keyName}'", ex));
  }

  /// <summary>
  /// Create a CSP key for a server certificate with provided name.
  /// </summary>
  /// <param name="cryptoKeyService">Crypto key service to be used.</param>
  /// <param name="keyName">Unique name of the key.</param>
  /// <param name="overwrite">
  ///   If true, an existing key is deleted. If false an exception is thrown if a key of the same name is already present.
  /// </param>
  /// <param name="exportable">If true, the private key can be exported.</param>
  /// <returns>Returns the key; otherwise a <see cref="CertificateServiceException"/>.</returns>
  /// <exception cref="ArgumentNullException">Is thrown in case a certificate null or empty value is provided.</exception>
  public Result<RSACryptoServiceProvider, CertificateServiceException> CreateServerCertificateCspKey(
    ICryptoKeyService cryptoKeyService,
    string keyName,
    bool overwrite,
    bool exportable)
  {
    Arguments.ThrowIfNull(cryptoKeyService, nameof(cryptoKeyService));
    Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

    Logger.LogDebug($"Creating server certificate CSP key '{keyName}'");

    // KeyNumber.Exchange lets the CSP key be used for both key exchange and signatures, matching
    // the KeyEncipherment and DigitalSignature usages on server certificates.
    return cryptoKeyService
      .CreateCspKey(
        keyName,
        3072,
        KeyNumber.Exchange,
        CreateServerCertificateKeySecurity(),
        overwrite,
        exportable)
      .MapFailure(ex => new CertificateServiceException($"Could not create server certificate CSP key '{keyName}'", ex));
  }

  #endregion

  #region create root certificate keys

  /// <summary>
  /// Create a CNG key for a root certificate with provided name.
  /// </summary>
  /// <param name="cryptoKeyService">Crypto key service to be used.</param>
  /// <param name="keyName">Unique name of the key.</param>
  /// <param name="overwrite">If true, an existing key is deleted. If false an exception is thrown if a key of the same name is already present.</param>
  /// <param name="exportPolicy">Defines if and how the key can be exported when known in general by this system or when exported by another system.</param>
  /// <returns>Returns the key; otherwise a <see cref="CertificateServiceException"/>.</returns>
  /// <exception cref="ArgumentNullException">Is thrown in case a certificate null or empty value is provided.</exception>
  public Result<CngKey, CertificateServiceException> CreateRootCertificateCngKey(
    ICryptoKeyService cryptoKeyService,
    string keyName,
    bool overwrite,
    CngExportPolicies exportPolicy)
  {
    Arguments.ThrowIfNull(cryptoKeyService, nameof(cryptoKeyService));
    Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

    Logger.LogDebug($"Creating root certificate CNG key '{keyName}'");

    // Root keys are larger (4096-bit) and restricted to signing, because they only sign
    // certificates and CRLs.
    return cryptoKeyService
      .CreateCngKey(
        keyName,
        4096,
        CngKeyUsages.Signing,
        CreateRootCertificateKeySecurity(),
        overwrite,
        exportPolicy)
      .MapFailure(ex => new CertificateServiceException($"Could not create root certificate CNG key '{keyName}'", ex));
  }

  /// <summary>
  /// Create a CSP key for a root certificate with provided name.
  /// </summary>
  /// <param name="cryptoKeyService">Crypto key service to be used.</param>
  /// <param name="keyName">Unique name of the key.</param>
  /// <param name="overwrite">If true, an existing key is deleted. If false an exception is thrown if a key of the same name is already present.</param>
  /// <param name="exportable">If true, the private key can be exported.</param>
  /// <returns>Returns the key; otherwise a <see cref="CertificateServiceException"/>.</returns>
  /// <exception cref="ArgumentNullException">Is thrown in case a certificate null or empty value is provided.</exception>
  public Result<RSACryptoServiceProvider, CertificateServiceException> CreateRootCertificateCspKey(
    ICryptoKeyService cryptoKeyService,
    string keyName,
    bool overwrite,
    bool exportable)
  {
    Arguments.ThrowIfNull(cryptoKeyService, nameof(cryptoKeyService));
    Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

    Logger.LogDebug($"Creating root certificate CSP key '{keyName}'");

    // KeyNumber.Signature restricts the CSP root key to signing, in line with the CNG root key.
    return cryptoKeyService
      .CreateCspKey(
        keyName,
        4096,
        KeyNumber.Signature,
        CreateRootCertificateKeySecurity(),
        overwrite,
        exportable)
      .MapFailure(ex => new CertificateServiceException($"Could not create root certificate CSP key '{keyName}'", ex));
  }

  #endregion

  #region create root certificates

  /// <summary>
  ///   Creates a self-signed root certificate used to sign certificates for client and servers.
  /// </summary>
  /// <param name="key">The RSA key used for this certificate.</param>
  /// <param name="subjectName">Name of the certificate subject and issuer.</param>
  /// <param name="notBefore">Start date this certificate is valid (use <c>DateTimeOffset.Now</c> for now).</param>
  /// <param name="notAfter">End date this certificate is valid.</param>
  /// <returns>
  ///   The created root certificate; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  /// <exception cref="ArgumentNullException">
  ///   In case any of the passed parameters is null.
  /// </exception>
  private Result<X509Certificate2, CertificateServiceException> CreateRootCertificate(
    RSA key,
    X500DistinguishedName subjectName,
    DateTimeOffset notBefore,
    DateTimeOffset notAfter)
  {
    Arguments.ThrowIfNull(key, nameof(key));
    Arguments.ThrowIfNull(subjectName, nameof(subjectName));

    // The key is only borrowed here and is never disposed here; the RSACng and CSP overloads own
    // its lifetime.
    Logger.LogDebug($"Creating root certificate for '{subjectName.Name}'");

    try
    {
      CertificateRequest request = CreateRootCertificateRequest(key, subjectName);
      // CreateSelfSigned signs with the same key it certifies, so subject and issuer are both
      // subjectName. The result carries the private key.
      X509Certificate2 result = request.CreateSelfSigned(notBefore, notAfter);

      Logger.LogDebug($"Created root certificate '{result.ToLogString()}'");

      return result;
    }
    catch (Exception ex) when (!ex.IsCritical())
    {
      return new CertificateServiceException($"Could not create root certificate for '{subjectName.Name}'", ex);
    }
  }

  /// <summary>
  ///   Creates a self-signed root certificate used to sign certificates for client and servers.
  /// </summary>
  /// <param name="cngKey">The <see cref="CngKey"/> used for this certificate.</param>
  /// <param name="issuerName">Issuer of the certificate.</param>
  /// <param name="notBefore">Start date this certificate is valid (use <c>DateTimeOffset.Now</c> for now).</param>
  /// <param name="notAfter">End date this certificate is valid.</param>
  /// <returns>
  ///   The created root certificate; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  /// <exception cref="ArgumentNullException">
  ///   In case any of the passed parameters is null.
  /// </exception>
  public Result<X509Certificate2, CertificateServiceException> CreateRootCertificate(
    CngKey cngKey,
    X500DistinguishedName issuerName,
    DateTimeOffset notBefore,
    DateTimeOffset notAfter)
  {
    // The RSACng wrapper is disposed when this method returns, so the returned certificate must be
    // fully created before then.
    Arguments.ThrowIfNull(cngKey, nameof(cngKey));

    using RSACng rsaKey = new RSACng(cngKey);

    return CreateRootCertificate(rsaKey, issuerName, notBefore, notAfter);
  }

  /// <summary>
  ///   Creates a self-signed root certificate used to sign certificates for client and servers.
  /// </summary>
  /// <param name="cspKey">The <see cref="RSACryptoServiceProvider"/> used for this certificate.</param>
  /// <param name="issuerName">Issuer of the certificate.</param>
  /// <param name="notBefore">Start date this certificate is valid (use <c>DateTimeOffset.Now</c> for now).</param>
  /// <param name="notAfter">End date this certificate is valid.</param>
  /// <returns>
  ///   The created root certificate; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  /// <exception cref="ArgumentNullException">
  ///   In case any of the passed parameters is null.
  /// </exception>
  public Result<X509Certificate2, CertificateServiceException> CreateRootCertificate(
    RSACryptoServiceProvider cspKey,
    X500DistinguishedName issuerName,
    DateTimeOffset notBefore,
    DateTimeOffset notAfter)
  {
    Arguments.ThrowIfNull(cspKey, nameof(cspKey));

    // The cast only selects the private RSA overload. Disposal stays with the caller, who owns the
    // CSP key.
    return CreateRootCertificate((RSA)cspKey, issuerName, notBefore, notAfter);
  }

  #endregion

  #region create server certificate

  /// <summary>
  ///   Creates a client or server certificate signed by a given root certificate.
  /// </summary>
  /// <param name="rootCertificate">Signs the created child certificate.</param>
  /// <param name="key">The RSA key used for this certificate.</param>
  /// <param name="subjectName">Name for the subject of the certificate. This should match the server (e. g. hostname).</param>
  /// <param name="subjectAlternativeNames">Names for the certificate. This should match the server (e. g. hostname or ip).</param>
  /// <param name="serialNumber">The serial number in form of a byte array. It must contain at least 1 byte otherwise an exception is thrown.</param>
  /// <param name="notBefore">Start date this certificate is valid.</param>
  /// <param name="notAfter">End date this certificate is valid.</param>
  /// <returns>
  ///   The created server certificate; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  /// <exception cref="ArgumentException">
  ///   If the <paramref name="subjectAlternativeNames"/> collection is empty or null.
  /// </exception>
  /// <exception cref="ArgumentNullException">
  ///   In case any of the passed parameters is null.
  /// </exception>
  private Result<X509Certificate2, CertificateServiceException> CreateServerCertificate(
    X509Certificate2 rootCertificate,
    RSA key,
    X500DistinguishedName subjectName,
    IEnumerable<string> subjectAlternativeNames,
    IEnumerable<byte> serialNumber,
    DateTimeOffset notBefore,
    DateTimeOffset notAfter)
  {
    Arguments.ThrowIfNull(rootCertificate, nameof(rootCertificate));
    Arguments.ThrowIfNull(key, nameof(key));
    Arguments.ThrowIfNull(subjectName, nameof(subjectName));

    // The SAN list is materialized once, so it is enumerated a single time and can appear in both
    // log messages. An empty list passes this check and leads to no SAN extension.
    string[] subjectAlternativeNamesArray = Arguments.ThrowIfNullOrContainsNull(subjectAlternativeNames, nameof(subjectAlternativeNames)).ToArray();
    // An empty serial number is rejected before any certificate work starts.
    byte[] serialNumberArray = Arguments.ThrowIfEmpty(serialNumber, nameof(serialNumber)).ToArray();

    Logger.LogDebug($"Creating server certificate for '{subjectName.Name}' with SANs '{string.Join(", ", subjectAlternativeNamesArray)}' issued by '{rootCertificate.ToLogString()}'");

    try
    {
      CertificateRequest request = CreateServerCertificateRequest(key, subjectName, rootCertificate, subjectAlternativeNamesArray);
      // Create signs with the root certificate's private key, so rootCertificate must carry one.
      // The returned certificate holds only the public key.
      X509Certificate2 result = request.Create(rootCertificate, notBefore, notAfter, serialNumberArray);
      // The private key is attached afterwards so the caller gets a certificate usable for TLS.
      // Without this step the certificate would have no private key.
      result = RSACertificateExtensions.CopyWithPrivateKey(result, key);

      Logger.LogDebug($"Created server certificate '{result.ToLogString()}'");

      return result;
    }
    catch (Exception ex) when (!ex.IsCritical())
    {
      return new CertificateServiceException($"Could not create server certificate for '{subjectName.Name}' with SANs '{string.Join(", ", subjectAlternativeNamesArray)}'", ex);
    }
  }

  /// <summary>
  ///   Creates a client or server certificate signed by a given root certificate.
  /// </summary>
  /// <param name="rootCertificate">Signs the created child certificate.</param>
  /// <param name="cngKey">The CNG key used for this certificate.</param>
  /// <param name="subjectName">Name for the subject of the certificate. This should match the server (e. g. hostname).</param>
  /// <param name="subjectAlternativeNames">Names for the certificate. This should match the server (e. g. hostname or ip).</param>
  /// <param name="serialNumber">The serial number in form of a byte array.</param>
  ///   It must contain at least 1 byte otherwise an exception is thrown.
  /// <param name="notBefore">Start date this certificate is valid.</param>
  /// <param name="notAfter">End date this certificate is valid.</param>
  /// <returns>
  ///   The created server certificate; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  /// <exception cref="ArgumentNullException">
  ///   In case any of the passed parameters is null.
  /// </exception>
  public Result<X509Certificate2, CertificateServiceException> CreateServerCertificate(
    X509Certificate2 rootCertificate,
    CngKey cngKey,
    X500DistinguishedName subjectName,
    IEnumerable<string> subjectAlternativeNames,
    IEnumerable<byte> serialNumber,
    DateTimeOffset notBefore,
    DateTimeOffset notAfter)
  {
    Arguments.ThrowIfNull(cngKey, nameof(cngKey));

    using RSACng rsaKey = new RSACng(cngKey);

    return CreateServerCertificate(rootCertificate, rsaKey, subjectName, subjectAlternativeNames, serialNumber, notBefore, notAfter);
  }

  /// <summary>
  ///   Creates a client or server certificate signed by a given root certificate.
  /// </summary>
  /// <param name="rootCertificate">Signs the created child certificate.</param>
  /// <param name="cspKey">The CSP key used for this certificate.</param>
  /// <param name="subjectName">Name for the subject of the certificate. This should match the server (e. g. hostname).</param>
  /// <param name="subjectAlternativeNames">Names for the certificate. This should match the server (e. g. hostname or ip).</param>
  /// <param name="serialNumber">The serial number in form of a byte array.</param>
  ///   It must contain at least 1 byte otherwise an exception is thrown.
  /// <param name="notBefore">Start date this certificate is valid.</param>
  /// <param name="notAfter">End date this certificate is valid.</param>
  /// <returns>
  ///   The created server certificate; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  /// <exception cref="ArgumentNullException">
  ///   In case any of the passed parameters is null.
  /// </exception>
  public Result<X509Certificate2, CertificateServiceException> CreateServerCertificate(
    X509Certificate2 rootCertificate,
    RSACryptoServiceProvider cspKey,
    X500DistinguishedName subjectName,
    IEnumerable<string> subjectAlternativeNames,
    IEnumerable<byte> serialNumber,
    DateTimeOffset notBefore,
    DateTimeOffset notAfter)
  {
    // The CSP key is not disposed here; the caller keeps ownership of it.
    Arguments.ThrowIfNull(cspKey, nameof(cspKey));

    return CreateServerCertificate(rootCertificate, (RSA)cspKey, subjectName, subjectAlternativeNames, serialNumber, notBefore, notAfter);
  }

  #endregion

  #region install certificate

  /// <summary>
  ///   Installs the passed certificate into the provided certificate store.
  /// </summary>
  /// <param name="store">The target store.</param>
  /// <param name="certificate">The certificate to install.</param>
  /// <param name="exportCertificateWithPrivateKey">Whether to export the private key or not.</param>
  /// <returns>
  ///   Nothing, if certificate could be installed; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  public Result<Unit, CertificateServiceException> InstallCertificate(
    X509Store store,
    X509Certificate2 certificate,
    bool exportCertificateWithPrivateKey)
  {
    Arguments.ThrowIfNull(store, nameof(store));
    Arguments.ThrowIfNull(certificate, nameof(certificate));

    StoreInfo storeInfo = StoreInfo.FromStore(store);
    Logger.LogInfo($"Installing certificate '{certificate.ToLogString()}' to store '{storeInfo}'");

    // Check if this certificate is already installed
    CertificateId certificateId = CertificateId.FromCertificate(certificate);
    Logger.LogDebug($"Checking if a certificate matching '{certificateId}' is already installed");
    Result<X509Certificate2[], CertificateServiceException> findCertificatesResult = FindCertificates(store, certificateId, null);
    // A failed search aborts the install, and nothing is added to the store.
    if (!findCertificatesResult.IsOk)
    {
      return findCertificatesResult.Failure;
    }

    X509Certificate2? certificateToInstall = findCertificatesResult.Value.FirstOrDefault();
    // When a matching certificate already exists, the method returns success without adding
    // anything, even if the existing copy differs in whether it carries a private key.
    if (certificateToInstall != null)
    {
      Logger.LogDebug($"A certificate '{certificateToInstall.ToLogString()}' is already installed in store '{storeInfo}'");
      return Result.Ok<CertificateServiceException>();
    }

    try
    {
      // Export certificate with or without private key?
      if (!exportCertificateWithPrivateKey && certificate.HasPrivateKey)
      {
        // Exporting as X509ContentType.Cert keeps only the public part. Re-importing it gives a
        // copy without the private key, which is then what gets stored.
        certificate = new X509Certificate2(certificate.Export(X509ContentType.Cert));
      }

      // The store must have been opened with write access, otherwise Add throws and a failure
      // result is returned.
      store.Add(certificate);

      Logger.LogInfo($"Installed certificate '{certificate.ToLogString()}' to store '{storeInfo}'");

      return Result.Ok<CertificateServiceException>();
    }
    catch (Exception ex) when (!ex.IsCritical())
    {
      return new CertificateServiceException($"Failed to install certificate '{certificate.ToLogString()}' to certificate store '{storeInfo}'", ex);
    }
  }

  #endregion

  #region uninstall certificate

  /// <summary>
  /// Removes certificates from the given certificate store.
  /// </summary>
  /// <param name="store">Certificate store to remove certificates from.</param>
  /// <param name="certificateId">
  /// Certificate Id used to find the certificates to be uninstalled.
  /// Only those certificates will be removed matching the certificate Id.
  /// </param>
  /// <param name="additionalConstraints">Optional addition constraint to further limit the search result.</param>
  /// <returns>
  /// Nothing, if certificate could be removed; otherwise <see cref="CertificateServiceException"/>.
  /// </returns>
  public Result<Unit, CertificateServiceException> UninstallCertificates(
    X509Store store,
    CertificateId certificateId,
    Func<X509Certificate2, bool>? additionalConstraints = null)
  {
    Arguments.ThrowIfNull(store, nameof(store));

    StoreInfo storeInfo = StoreInfo.FromStore(store);
    Logger.LogInfo($"Uninstalling certificates matching '{certificateId}' from store '{storeInfo}'");

    // Find certificates to remove
    Logger.LogDebug($"Searching store '{storeInfo}' for certificates matching '{certificateId}' to uninstall");
    Result<X509Certificate2[], CertificateServiceException> findCertificatesResult = FindCertificates(store, certificateId, additionalConstraints);
    if (!findCertificatesResult.IsOk)
    {
      return findCertificatesResult.Failure;
    }

    // Finding no matches counts as success, so uninstalling is idempotent.
    if (findCertificatesResult.Value.Length == 0)
    {
      return Result.Ok<CertificateServiceException>();
    }

    X509Certificate2[] certificates = findCertificatesResult.Value;
    Logger.LogDebug($"Store '{storeInfo}' contains {certificates.Length} certificate(s) matching '{certificateId}'");

    // Remove certificates
    Result<Unit, Exception>[] removeCertificateResults = certificates
      .Select(certificate => Result.FromAction(() =>
      {
        store.Remove(certificate);
        Logger.LogInfo($"Uninstalled certificate '{certificate.ToLogString()}' from store '{storeInfo}'");
      }))
      .ToArray() // Execute deferred execution
      .Where(removeResult => !removeResult.IsOk)
      .ToArray();  // Execute deferred execution

    // Check if any remove operation failed
    if (removeCertificateResults.Length != 0)
    {
      return new CertificateServiceException(
        $"Failed to uninstall {removeCertificateResults.Length} certificates matching '{certificateId}' from store '{storeInfo}'",
        removeCertificateResults.Select(result => result.Failure));
    }

    return Result.Ok<CertificateServiceException>();
  }

  #endregion

  #region verify certificate

  /// <summary>
  /// Implementation used for <see cref="VerifyCertificateWithOptions"/>.
  /// Can be overwritten for testing.
  /// </summary>
  internal VerifyCertificateWithOptions VerifyCertificateWithOptionsImpl { get; } = CertificateHelper.VerifyCertificate;

  /// <summary>
  /// Function that verifies a certificate using indirection.
  /// </summary>
  /// <param name="certificate">Certificate to verify.</param>
  /// <param name="options">Certificate verification options.</param>
  /// <param name="logger">Optional logger for debug output.</param>
  internal delegate Result<
    (bool, IReadOnlyList<string>, IReadOnlyList<X509ChainStatus>),
    CertificateServiceException> VerifyCertificateWithOptions(
      X509Certificate2 certificate,
      CertificateVerificationOptions options,
      DelegateLogger? logger);

  #endregion

  #region root certificate security

  internal static FileSecurity CreateRootCertificateKeySecurity()
  {
    // Only the built-in Administrators group gets access to the root key. No read rule is added
    // for service accounts, so services cannot use it for signing.
    SecurityIdentifier administratorsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    FileSecurity keySecurity = new();
    keySecurity.AddAccessRule(new FileSystemAccessRule(administratorsSid, FileSystemRights.FullControl, AccessControlType.Allow));
    return keySecurity;
  }

  #endregion

  #region root certificate

  internal static CertificateRequest CreateRootCertificateRequest(
    RSA key,
    X500DistinguishedName subjectName)
  {
    CertificateRequest request = new(
      subjectName,
      key,
      Constants.RootCertificate.HashAlgorithm,
      Constants.RootCertificate.SignaturePadding);
    // The root is marked as a CA with no path length limit, and the extension is marked critical
    // so that verifiers must honour it.
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
      certificateAuthority: true,
      hasPathLengthConstraint: false,
      pathLengthConstraint: 0,
      critical: true));
    // Root key usage is restricted to signing certificates and CRLs, and it is marked critical.
    request.CertificateExtensions.Add(new X509KeyUsageExtension(
      X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
      critical: true));
    // This SKI is what server certificates read back to build their Authority Key Identifier.
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));
    return request;
  }

  #endregion

  #region server certificate

  /// <summary>
  /// Administrators get full control, and NetworkService gets read access so a service running
  /// under that account can use the server key.
  /// </summary>
  internal static FileSecurity CreateServerCertificateKeySecurity()
  {
    SecurityIdentifier administratorsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);
    SecurityIdentifier networkServiceSid = new(WellKnownSidType.NetworkServiceSid, null);

    FileSecurity keySecurity = new();
    keySecurity.AddAccessRule(new FileSystemAccessRule(administratorsSid, FileSystemRights.FullControl, AccessControlType.Allow));
    keySecurity.AddAccessRule(new FileSystemAccessRule(networkServiceSid, FileSystemRights.Read, AccessControlType.Allow));
    return keySecurity;
  }

  internal static CertificateRequest CreateServerCertificateRequest(
    RSA key,
    X500DistinguishedName subjectName,
    X509Certificate2 parentCertificate,
    IEnumerable<string> subjectAlternativeNames)
  {
    X509Extension BuildAuthorityKeyIdentifierFromSki(
      X509SubjectKeyIdentifierExtension parentSki)
    {
      // SubjectKeyIdentifier is the hex text of the parent's key identifier, so it is converted
      // back to raw bytes before encoding. A null or blank value gives zero bytes and an AKI
      // holding an empty key identifier.
      byte[] skiBytes = HexStringToBytes(parentSki.SubjectKeyIdentifier!);

      // AKI content = [ 0x30 L [ 0x80 L ski... ] ]
      byte[] akiContent = new byte[skiBytes.Length + 4];
      akiContent[0] = 0x30;                       // SEQUENCE
      // Single-byte short-form DER lengths only hold values up to 127, so this layout needs an SKI
      // of at most 125 bytes. The 20-byte identifiers from X509SubjectKeyIdentifierExtension fit
      // easily.
      akiContent[1] = (byte)(skiBytes.Length + 2);
      akiContent[2] = 0x80;                       // [0] IMPLICIT KeyIdentifier
      akiContent[3] = (byte)skiBytes.Length;
      Buffer.BlockCopy(skiBytes, 0, akiContent, 4, skiBytes.Length);

      return new X509Extension(
        "2.5.29.35",          // id-ce-authorityKeyIdentifier
        akiContent,
        critical: false);
    }

    // Convert hex string to bytes (no '0x' prefix)
    byte[] HexStringToBytes(string hex)
    {
      // Blank input yields an empty array rather than an error, so a missing SKI still produces an
      // extension.
      if (string.IsNullOrWhiteSpace(hex))
        return [];

      // Each byte takes exactly two hex digits, so an odd length cannot be split. For example,
      // "A1B2" becomes { 0xA1, 0xB2 }.
      if (hex.Length % 2 != 0)
        throw new ArgumentException("Hex string must have an even length.");

      byte[] bytes = new byte[hex.Length / 2];
      for (int i = 0; i < bytes.Length; i++)
      {
        string byteString = hex.Substring(i * 2, 2);
        // Convert.ToByte with base 16 throws FormatException on non-hex characters. Inside
        // CreateServerCertificate that exception is turned into a CertificateServiceException.
        bytes[i] = Convert.ToByte(byteString, 16);
      }

      return bytes;
    }

    CertificateRequest request = new(
      subjectName,
      key,
      Constants.ServerCertificate.HashAlgorithm,
      Constants.ServerCertificate.SignaturePadding);
    // The end-entity certificate is marked as not a CA, so it cannot sign further certificates.
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
      certificateAuthority: false,
      hasPathLengthConstraint: false,
      pathLengthConstraint: 0,
      critical: false));
    // Key usage covers both signing and key encipherment, so the certificate works with either
    // kind of TLS key exchange.
    request.CertificateExtensions.Add(new X509KeyUsageExtension(
      X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment,
      critical: true));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
      Constants.ServerCertificate.Oids,
      critical: false));
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));

    // Add the AuthorityKeyIdentifier built from the parent's SubjectKeyIdentifier
    X509SubjectKeyIdentifierExtension? parentSubjectKeyIdentifier =
      parentCertificate.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault();
    if (parentSubjectKeyIdentifier is not null)
      request.CertificateExtensions.Add(
        BuildAuthorityKeyIdentifierFromSki(
          parentSki: parentSubjectKeyIdentifier));

    // Add empty CRL distribution points
    request.CertificateExtensions.Add(new X509Extension(
      encodedExtension: new AsnEncodedData(
        oid: new Oid("2.5.29.31"),
        rawData: [0x30, 0x00]), // generic CRLDistributionPoints sequence structure
      critical: false));

    // Add SubjectAlternativeName
    X509Extension? subjectAlternativeNameExtension = BuildSubjectAlternativeNameExtension(subjectAlternativeNames.ToArray());
    // An empty SAN list yields null, and the certificate is then issued without a
    // SubjectAlternativeName extension.
    if (subjectAlternativeNameExtension != null)
    {
      request.CertificateExtensions.Add(subjectAlternativeNameExtension);
    }

    return request;
  }

  internal static X509Extension? BuildSubjectAlternativeNameExtension(string[] subjectAlternativeNames)
  {
    // Returning null tells the caller to leave the SAN extension out entirely rather than add an
    // empty one.
    if (subjectAlternativeNames.Length == 0)
    {
      return null;
    }

    SubjectAlternativeNameBuilder sanBuilder = new();
    foreach (string subjectAlternativeName in subjectAlternativeNames)
    {
      // Anything IPAddress.TryParse accepts becomes an IP entry, and everything else becomes a DNS
      // name. TryParse also accepts short numeric forms such as "10", which become IPv4 addresses
      // rather than host names.
      if (IPAddress.TryParse(subjectAlternativeName, out IPAddress? ipAddress))
      {
        // san entry is an ip address
        sanBuilder.AddIpAddress(ipAddress);
      }
      else
      {
        // san entry is a name
        sanBuilder.AddDnsName(subjectAlternativeName);
      }
    }

    return sanBuilder.Build(critical: false);
  }

  #endregion
}
