using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Logging;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
///     A descriptor of a server certificate.
/// </summary>
public record ServerCertificateDescriptor : CertificateDescriptor
{
    /// <inheritdoc cref="CertificateDescriptor(CertificateInfo, TimeSpan?, IEnumerable{StoreInfo}, IEnumerable{StoreInfo}, CryptoKeyInfo?)"/>
    public ServerCertificateDescriptor(
        CertificateInfo certificateInfo,
        TimeSpan? validityDurationMaximum,
        bool? hasSubjectAlternativeNames,
        IEnumerable<StoreInfo> additionalInstallStores,
        IEnumerable<StoreInfo> additionalUninstallStores,
        CryptoKeyInfo? keyInfo = default)
        : base(
            certificateInfo,
            validityDurationMaximum,
            additionalInstallStores,
            additionalUninstallStores,
            keyInfo)
    {
        // Only a null subject name is rejected here, although the message also mentions
        // whitespace.
        certificateInfo.ThrowIf(
            value => value.Id.SubjectName == null,
            nameof(certificateInfo),
            "Subject name cannot be null or whitespace.");
        
        HasSubjectAlternativeNames = hasSubjectAlternativeNames;
    }

    /// <summary>
    ///     Gets a value indicating whether the described certificate shall include a basic set of
    ///     required subject alternative names of the server. If the value is <see langword="true"/>
    ///     the certificate contains at least one subject alternative name.
    /// </summary>
    public bool? HasSubjectAlternativeNames { get; init; }
    
    /// <inheritdoc/>
    public override string[]? GetRequiredSubjectAlternativeNames(DelegateLogger? logger = null)
    {
        // The subject common name, when present, is always added to the computed alternative
        // names.
        string[] GetAdditionalSans()
        {
            var subjectCommonName = CertificateInfo.Id.GetSubjectCommonName();

            return subjectCommonName is null
                ? []
                : [subjectCommonName];
        }

        // Null and false both mean no alternative names are required; only an explicit true
        // computes them.
        return HasSubjectAlternativeNames == true
            ? GetSubjectAlternativeNames(GetAdditionalSans(), logger)
            : null;
    }
        
    /// <summary>
    /// Exposed as a delegate so tests can replace the lookup of local names and addresses.
    /// </summary>
    internal Func<string[], DelegateLogger?, string[]> GetSubjectAlternativeNames { get; } =
        CertificateHelper.GetSubjectAlternativeNames;

    /// <summary>
    ///     Determines whether the descriptor is ready to create certificates described by it.
    /// </summary>
    /// <returns>
    ///     <see langword="true"/> if all required information is present, otherwise;
    ///     <see langword="false"/>.
    /// </returns>
    public override bool CanCreateCertificate()
    {
        // KeyInfo must be set here, because CreateCertificate reads KeyInfo.Id without checking it
        // again after this call.
        return CertificateInfo.Id.IssuerName != null
            && CertificateInfo.Id.SubjectName != null
            && CertificateInfo.StoreInfo != StoreInfo.Empty
            && KeyInfo != null;
    }

    /// <summary>
    ///     Creates a certificate described by this instance. This method is a factory
    ///     method that uses the specified information and this instance to create a certificate
    ///     described by this instance.
    /// </summary>
    /// <param name="context">
    ///     The execution context of this operation, including the certificate service and logger.
    /// </param>
    /// <param name="issuerCertificateDescriptor">
    ///     The descriptor of the issuer certificate.
    /// </param>
    /// <param name="issuerCertificate">
    ///     The issuer certificate.
    /// </param>
    /// <param name="additionalSubjectAlternativeNames">
    ///     The additionally required subject alternative names of the server.
    /// </param>
    /// <param name="overwrite">
    ///     <see langword="true"/> if an existing certificate in this instance shall be
    ///     overwritten.
    /// </param>
    /// <returns>
    ///     The result of the operation.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="issuerCertificateDescriptor"/> or
    ///     <paramref name="issuerCertificate"/> or
    ///     <paramref name="additionalSubjectAlternativeNames"/>
    ///     is <see langword="null"/>.
    /// </exception>
    public Result<X509Certificate2, CertificateServiceException> CreateCertificate(
        Context context,
        RootCertificateDescriptor issuerCertificateDescriptor,
        X509Certificate2 issuerCertificate,
        IEnumerable<string> additionalSubjectAlternativeNames,
        bool overwrite)
    {
        Arguments.ThrowIfNull(issuerCertificateDescriptor, nameof(issuerCertificateDescriptor));
        Arguments.ThrowIfNull(issuerCertificate, nameof(issuerCertificate));
        Arguments.ThrowIfNullOrContainsNull(additionalSubjectAlternativeNames, nameof(additionalSubjectAlternativeNames));

        if (!CanCreateCertificate())
        {
            return new CertificateServiceException($"The certificate descriptor `{this}` cannot create certificates");
        }

        if (!issuerCertificateDescriptor.CanIssueCertificatesDescribedBy(this))
        {
            return new CertificateServiceException(
                $"Issuer certificate '{issuerCertificateDescriptor.CertificateInfo.Id}' cannot create certificate '{CertificateInfo.Id}'");
        }

        // Makes sure the certificate passed in is the one the descriptor identifies, so a
        // mismatched issuer never signs a certificate.
        if (!issuerCertificateDescriptor.CertificateInfo.Id.MatchesCertificate(issuerCertificate))
        {
            return new CertificateServiceException(
                $"Issuer certificate '{issuerCertificate.ToLogString()}' does not match '{issuerCertificateDescriptor.CertificateInfo.Id}'");
        }

        context.Logger.LogInfo(
            $"Creating certificate '{CertificateInfo.Id}' issued by '{issuerCertificate.ToLogString()}'");

        var serialNumberResult = context.CertificateService.CreateSerialNumber();
        if (!serialNumberResult.IsOk)
        {
            return serialNumberResult.Failure;
        }
        var serialNumber = serialNumberResult.Value;

        // Validity comes from the issuer's window, the current UTC time and the optional maximum
        // duration. Issuer dates are converted to UTC first, because X509Certificate2 reports them
        // in local time.
        var (notBefore, notAfter) = CalculateValidityDateTimeOffsets(
            issuerCertificate.NotBefore.ToUniversalTime(),
            issuerCertificate.NotAfter.ToUniversalTime(),
            DateTimeOffset.UtcNow,
            ValidityDurationMaximum);

        // Names given by the caller are merged with the required names before normalization; a
        // null required list adds nothing.
        var additionalSubjectAlternativeNamesNormalized = CertificateHelper.ToNormalizedSubjectAlternativeNames(
            additionalSubjectAlternativeNames.Concat(
                GetRequiredSubjectAlternativeNames(context.Logger) ?? []));

        // The key provider picks which key type is created or opened. Both branches build the
        // certificate the same way, and an unknown provider throws instead of returning a failure.
        switch (KeyInfo.Id.ProviderType)
        {
            case CryptoKeyProviderType.Cng:
            {
                var createOrOpenKeyResult = CreateOrOpenCngKey(context, overwrite);
                if (!createOrOpenKeyResult.IsOk)
                {
                    return createOrOpenKeyResult.Failure;
                }

                return context.CertificateService.CreateServerCertificate(
                    issuerCertificate,
                    createOrOpenKeyResult.Value,
                    CertificateInfo.Id.SubjectName!,
                    additionalSubjectAlternativeNamesNormalized,
                    serialNumber,
                    notBefore,
                    notAfter);
            }
        
            case CryptoKeyProviderType.Csp:
            {
                var createOrOpenKeyResult = CreateOrOpenCspKey(context, overwrite);
                if (!createOrOpenKeyResult.IsOk)
                {
                    return createOrOpenKeyResult.Failure;
                }

                return context.CertificateService.CreateServerCertificate(
                    issuerCertificate,
                    createOrOpenKeyResult.Value,
                    CertificateInfo.Id.SubjectName!,
                    additionalSubjectAlternativeNamesNormalized,
                    serialNumber,
                    notBefore,
                    notAfter);
            }
        
            default:
                throw new InvalidOperationException(
                    $"Unsupported key provider type: {KeyInfo.Id.ProviderType}");
        }
    }
    
    /// <inheritdoc/>
    public override Result<CngKey, CertificateServiceException> CreateOrOpenCngKey(Context context, bool overwrite)
    {
        if (KeyInfo is null)
        {
            return new CertificateServiceException(
                $"There is no known key info for server certificate '{CertificateInfo.Id}'");
        }

        context.Logger.LogInfo(
            $"Creating or opening CNG key for server certificate '{CertificateInfo.Id}'");

        var exportPolicy = KeyInfo.Exportable
            ? CngExportPolicies.AllowExport
            : CngExportPolicies.None;

        // With overwrite, any existing key with this name is replaced and the existing key is
        // never opened.
        if (overwrite)
        {
            return context.CertificateService.CreateServerCertificateCngKey(
                context.CryptoKeyService,
                KeyInfo.Id.Name,
                overwrite: true,
                exportPolicy);
        }

        // Without overwrite, an existing key with this name is reused, and a new one is created
        // only if opening fails. Any opening error leads to creation, not only a missing key.
        var openKeyResult =
            context.CryptoKeyService.OpenCngKey(KeyInfo.Id.Name)
                .MapFailure(ex => new CertificateServiceException(ex.Message, ex));

        if (openKeyResult.IsOk)
        {
            // It is okay to open the existing key without checking any other properties
            // because the inputs (descriptor and hence key name) determine the rest. That
            // is, the key name must be unique to a CNG provider. If the caller requests a
            // key import then the existing key will be reused. If the existing key was not
            // exportable it cannot be exported. It's all deterministic.
            return openKeyResult;
        }

        return context.CertificateService.CreateServerCertificateCngKey(
            context.CryptoKeyService,
            KeyInfo.Id.Name,
            overwrite: false,
            exportPolicy);
    }
    
    /// <inheritdoc/>
    public override Result<RSACryptoServiceProvider, CertificateServiceException> CreateOrOpenCspKey(Context context, bool overwrite)
    {
        if (KeyInfo is null)
        {
            return new CertificateServiceException(
                $"There is no known key info for server certificate '{CertificateInfo.Id}'");
        }

        context.Logger.LogInfo(
            $"Creating or opening CSP key for server certificate '{CertificateInfo.Id}'");

        if (overwrite)
        {
            return context.CertificateService.CreateServerCertificateCspKey(
                context.CryptoKeyService,
                KeyInfo.Id.Name,
                overwrite: true,
                KeyInfo.Exportable);
        }

        var openKeyResult =
            context.CryptoKeyService.OpenCspKey(KeyInfo.Id.Name, KeyNumber.Exchange)
                .MapFailure(ex => new CertificateServiceException(ex.Message, ex));

        if (openKeyResult.IsOk)
        {
            // It is okay to open the existing key without checking any other properties
            // e.g. its exportable state because the inputs (descriptor and hence key name)
            // determine the rest. That is, the key name must be unique to a CSP provider. If
            // the caller requests to export a CSP key then a new key is created. This is
            // because export settings cannot be adjusted later. If the existing key was created
            // to be exportable, but exporting is not requested by the caller it is okay to reuse
            // the exportable key. It's all deterministic.
            return openKeyResult;
        }

        return context.CertificateService.CreateServerCertificateCspKey(
            context.CryptoKeyService,
            KeyInfo.Id.Name,
            overwrite: false,
            KeyInfo.Exportable);
    }

    /// <inheritdoc/>
    internal override Result<Unit, CertificateServiceException> DeleteCspKey(Context context)
    {
        if (KeyInfo is null)
        {
            return new CertificateServiceException("No key info available");
        }

        // Deletes the exchange key under the descriptor's key name; with no key info nothing is
        // deleted.
        return context.CryptoKeyService.DeleteCspKey(KeyInfo.Id.Name, KeyNumber.Exchange)
            .MapFailure(ex => new CertificateServiceException(ex.Message, ex));
    }

    /// <summary>
    ///     Creates the certificate described by this instance, or rotates the installed certificates.
    /// </summary>
    /// <remarks>
    ///     This method is a factory method, that uses the specified information and this instance
    ///     to create or rotate a certificate described by this instance. The method checks if a certificate
    ///     described by this instance must be created or rotated. If necessary, it creates or rotates the
    ///     certificate. If not necessary, it uses the installed certificate. Creating the certificate
    ///     includes if used the creation of the key for signing certificate and installing it into the
    ///     expected installation target(s). Rotating the installed certificates rolls the certificate over
    ///     using a new serial number with the currently installed private key. The new certificate is installed with
    ///     the expected key exchange
    ///     policy into all expected installation targets. Obsolete certificates are removed.
    /// </remarks>
    /// <param name="context">
    ///     The execution context of this operation, including the certificate service and logger.
    /// </param>
    /// <param name="issuerCertificateDescriptor">
    ///     The descriptor of the issuer certificate.
    /// </param>
    /// <param name="issuerCertificate">
    ///     The issuer certificate.
    /// </param>
    /// <param name="additionalSubjectAlternativeNames">
    ///     The additionally required subject alternative names of the server to create.
    /// </param>
    /// <param name="expectations">
    ///     The expected features of the server certificate to (re-)create when it is
    ///     already installed and currently valid.
    /// </param>
    /// <param name="overwrite">
    ///     <see langword="true"/> if an existing certificate in this instance shall be
    ///     overwritten.
    /// </param>
    /// <returns>
    ///     The result of the operation.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="issuerCertificateDescriptor"/> or
    ///     <paramref name="issuerCertificate"/> or
    ///     <paramref name="additionalSubjectAlternativeNames"/>
    ///     is <see langword="null"/>.
    /// </exception>
    public Result<X509Certificate2, CertificateServiceException> CreateOrRotateCertificate(
        Context context,
        RootCertificateDescriptor issuerCertificateDescriptor,
        X509Certificate2 issuerCertificate,
        IEnumerable<string> additionalSubjectAlternativeNames,
        CertificateVerificationOptions expectations,
        bool overwrite)
    {
        Arguments.ThrowIfNull(issuerCertificateDescriptor, nameof(issuerCertificateDescriptor));
        Arguments.ThrowIfNull(issuerCertificate , nameof(issuerCertificate));
        
        // The caller's names are normalized once and reused both for checking the installed
        // certificate and for creating a new one.
        var additionalSubjectAlternativeNamesNormalized = CertificateHelper.ToNormalizedSubjectAlternativeNames(
            Arguments.ThrowIfNullOrContainsNull(
                additionalSubjectAlternativeNames,
                nameof(additionalSubjectAlternativeNames)));

        if (!CanCreateCertificate())
        {
            return new CertificateServiceException($"The certificate descriptor `{this}` cannot create certificates");
        }

        if (!issuerCertificateDescriptor.CanIssueCertificatesDescribedBy(this))
        {
            return new CertificateServiceException(
                $"Issuer certificate '{issuerCertificateDescriptor.CertificateInfo.Id}' cannot create server certificate '{CertificateInfo.Id}'");
        }

        if (!issuerCertificateDescriptor.CertificateInfo.Id.MatchesCertificate(issuerCertificate))
        {
            return new CertificateServiceException(
                $"Issuer certificate '{issuerCertificate.ToLogString()}' does not match '{issuerCertificateDescriptor.CertificateInfo.Id}'");
        }
        
        context.Logger.LogInfo(
            $"Checking whether creation or rotation of server certificate '{CertificateInfo.Id}' issued by '{issuerCertificateDescriptor.CertificateInfo.Id}' is necessary");

        // Check whether a certificate can already be rotated without creation.
        if (!overwrite)
        {
            // Add additional SANs to expected SANs so that GetValidCertificate checks this as well.
            if (expectations.ExpectedSubjectAlternativeNames is { } expectedSubjectAlternativeNames)
            {
                // Only one of the two expectation lists is widened, the exact list taking
                // precedence. If neither list is set, the additional names are not checked on the
                // installed certificate.
                expectations = expectations with
                {
                    ExpectedSubjectAlternativeNames =
                        CertificateHelper.ToNormalizedSubjectAlternativeNames(
                            expectedSubjectAlternativeNames.Concat(additionalSubjectAlternativeNamesNormalized))
                };
            }
            else if (expectations.ContainsSubjectAlternativeNames is { } containsSubjectAlternativeNames)
            {
                expectations = expectations with
                {
                    ContainsSubjectAlternativeNames =
                        CertificateHelper.ToNormalizedSubjectAlternativeNames(
                            containsSubjectAlternativeNames.Concat(additionalSubjectAlternativeNamesNormalized))
                };
            }

            // A valid installed certificate that meets the expectations is returned as is, and
            // nothing is created or installed.
            var existingCurrentCertificateResult = GetValidCertificate(context, expectations);
            if (existingCurrentCertificateResult.IsOk)
            {
                return existingCurrentCertificateResult;
            }
        }
        
        // Create new certificate.
        var createCertificateResult = CreateCertificate(
            context,
            issuerCertificateDescriptor,
            issuerCertificate,
            additionalSubjectAlternativeNamesNormalized,
            overwrite);
        if (!createCertificateResult.IsOk)
        {
            return createCertificateResult.Failure;
        }
        var createdCertificate = createCertificateResult.Value;
        
        // Install in all stores.
        var installResult = InstallCertificate(context, createdCertificate, true);
        if (!installResult.IsOk)
        {
            return installResult.Failure;
        }
        
        // The old certificate(s) is no longer valid so remove it/them
        var uninstallResult = UninstallCertificates(context, CertificatePredicates.IsObsolete(createdCertificate));
        // A failed cleanup is only logged; the new certificate is already installed, so the
        // operation still succeeds.
        uninstallResult.OnFailure(context.Logger.LogWarning);

        return createdCertificate;
    }
}
