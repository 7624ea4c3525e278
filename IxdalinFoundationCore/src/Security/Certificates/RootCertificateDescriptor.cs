using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ixdalin.Foundation.Core.Security.Certificates
{
    /// <summary>
    /// Represents a public-private root certificate to be created or used by the application.
    /// </summary>
    public record RootCertificateDescriptor : CertificateDescriptor
    {
        /// <summary>
        /// Initialize a new instance of <see cref="RootCertificateDescriptor"/> class.
        /// </summary>
        /// <param name="certificateInfo">The certificate info for this self-signed certificate.</param> 
        /// <param name="validityDurationMaximum">The maximum duration of certificate validity or no value if none.</param>
        /// <param name="additionalInstallStores">The stores to install the certificate in addition, which are also searched.</param>
        /// <param name="additionalUninstallStores">The stores to uninstall the certificate in addition, which are also searched.</param>
        /// <param name="keyInfo">The key info for this self-signed certificate.</param>
        public RootCertificateDescriptor(
            CertificateInfo certificateInfo,
            Nullable<TimeSpan> validityDurationMaximum,
            IEnumerable<StoreInfo> additionalInstallStores,
            IEnumerable<StoreInfo> additionalUninstallStores,
            CryptoKeyInfo? keyInfo
        ) : base(certificateInfo, validityDurationMaximum, additionalInstallStores, additionalUninstallStores, keyInfo)
        {
            Arguments.ThrowIf(certificateInfo, value => value.Id.SubjectName == null, nameof(certificateInfo), "Subject name cannot be null or whitespace.");
            Arguments.ThrowIf(certificateInfo, value => value.Id.IssuerName == null, nameof(certificateInfo), "Issuer name cannot be null or whitespace.");
            // Runs after the two null checks above, so both names are non-null here. A root must
            // be self-signed, so its subject and issuer have to compare equal.
            Arguments.ThrowIf(certificateInfo, value => CertificateHelper.CompareDistinguishedName(value.Id.SubjectName!, value.Id.IssuerName!) != 0, nameof(certificateInfo), "Subject name must be equal to issuer name.");
        }

        /// <summary>
        /// Determines whether this descriptor can issue a certificate described by the provided descriptor.
        /// </summary>
        /// <param name="certificateDescriptor">The descriptor describing the certificate to be created.</param>
        /// <returns><c>True</c> if this descriptor can issue a certificate described by the provided descriptor otherwise <c>false</c>.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="certificateDescriptor"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">If subject name of this descriptor cannot be compared with the issuer name of the provided descriptor.</exception>
        public bool CanIssueCertificatesDescribedBy(ServerCertificateDescriptor certificateDescriptor)
        {
            Arguments.ThrowIfNull(certificateDescriptor, nameof(certificateDescriptor));

            // This root can issue a certificate only when that certificate's issuer name equals
            // this root's subject name. The comparison may throw ArgumentException if the names
            // cannot be compared.
            var compareResult = CertificateHelper.CompareDistinguishedName(
                CertificateInfo.Id.SubjectName!,
                certificateDescriptor.CertificateInfo.Id.IssuerName!
            );

            return compareResult == 0;
        }

        /// <inheritdoc />
        public override string[]? GetRequiredSubjectAlternativeNames(
            Logging.DelegateLogger? logger = null
        )
        {
            // A root certificate does not need subject alternative names.

            return null;
        }

        /// <inheritdoc />
        public override bool CanCreateCertificate()
        {
            // Creation needs both a target store other than the empty one and key info. Callers
            // that check this can dereference KeyInfo afterwards.
            return CertificateInfo.StoreInfo != StoreInfo.Empty && KeyInfo != null;
        }

        /// <summary>
        /// Creates a new self-signed root certificate.
        /// </summary>
        /// <param name="context">The context with relevant services.</param>
        /// <param name="forceCreate">If <c>true</c> always create a new key pair, otherwise use the existing one if it opens.</param>
        /// <returns>The result of a service operation.</returns>
        public Result<X509Certificate2, CertificateServiceException> CreateCertificate(
            Context context,
            bool forceCreate
        )
        {
            X500DistinguishedName GetUnambiguousSubjectName()
            {
                // Appends the machine name and a fresh GUID serial number to the configured
                // subject, so every certificate created gets a distinct subject, even two created
                // on the same machine.
                return new X500DistinguishedName($"{CertificateInfo.Id.SubjectName.Name}, OU={Environment.MachineName}, SerialNumber={Guid.NewGuid()}");
            }

            if (!CanCreateCertificate())
            {
                return new CertificateServiceException($"The certificate descriptor `{this}` cannot create certificates");
            }

            context.Logger.LogInfo($"Creating self-signed root certificate '{CertificateInfo.Id}'.");

            // The validity window starts from the current UTC time, with the root's minimum
            // not-before as a lower bound, and is capped by ValidityDurationMaximum when it has a
            // value.
            var (validityBeginDateTime, validityEndDateTime) = CalculateValidityDateTimeOffsets(
                Constants.RootCertificate.NotValidBeforeMinimum,
                null,
                DateTimeOffset.UtcNow,
                ValidityDurationMaximum
            );

            // KeyInfo is non-null here because CanCreateCertificate checked it above.
            switch (KeyInfo!.Id.ProviderType)
            {
                case CryptoKeyProviderType.Cng:
                    var cngKeyResult = CreateOrOpenCngKey(context, forceCreate);
                    if (!cngKeyResult.IsOk)
                    {
                        return cngKeyResult.Failure!;
                    }
                    return context.CertificateService.CreateRootCertificate(cngKeyResult.Value, GetUnambiguousSubjectName(), validityBeginDateTime, validityEndDateTime);

                case CryptoKeyProviderType.Csp:
                    var cspKeyResult = CreateOrOpenCspKey(context, forceCreate);
                    if (!cspKeyResult.IsOk)
                    {
                        return cspKeyResult.Failure!;
                    }
                    return context.CertificateService.CreateRootCertificate(cspKeyResult.Value, GetUnambiguousSubjectName(), validityBeginDateTime, validityEndDateTime);

                default:
                    // Provider types other than CNG and CSP throw instead of returning a failure
                    // result.
                    throw new InvalidOperationException($"Unsupported key provider type: {KeyInfo!.Id.ProviderType}");
            }
        }

        public override Result<CngKey, CertificateServiceException> CreateOrOpenCngKey(
            Context context,
            bool forceCreate
        )
        {
            if (KeyInfo == null)
            {
                return new CertificateServiceException($"There is no known key info for root certificate '{CertificateInfo.Id}'.");
            }

            context.Logger.LogInfo($"Creating or opening CNG key for root certificate '{CertificateInfo.Id}'.");

            // The export policy follows KeyInfo.Exportable and is applied only when a key is
            // created, not when an existing one is opened.
            var cngKeyOptions = KeyInfo.Exportable ? CngExportPolicies.AllowExport : CngExportPolicies.None;

            if (forceCreate)
            {
                // forceCreate skips opening an existing key and always asks the service to create
                // one, passing true.
                return context.CertificateService.CreateRootCertificateCngKey(context.CryptoKeyService, KeyInfo.Id.Name!, true, cngKeyOptions);
            }

            // Without forceCreate, an existing key is reused if it opens. Any open failure is
            // discarded and the code falls through to create the key with the flag false.
            var getResult = context.CryptoKeyService
                .OpenCngKey(KeyInfo.Id.Name!)
                .MapFailure(ex => new CertificateServiceException(ex.Message, ex));
            if (getResult.IsOk)
            {
                return getResult;
            }
            return context.CertificateService.CreateRootCertificateCngKey(context.CryptoKeyService, KeyInfo.Id.Name!, false, cngKeyOptions);
        }

        public override Result<RSACryptoServiceProvider, CertificateServiceException> CreateOrOpenCspKey(
            Context context,
            bool forceCreate
        )
        {
            if (KeyInfo == null)
            {
                return new CertificateServiceException($"There is no known key info for root certificate '{CertificateInfo.Id}'");
            }

            context.Logger.LogInfo($"Creating or opening CSP key for root certificate '{CertificateInfo.Id}'");

            if (forceCreate)
            {
                return context.CertificateService.CreateRootCertificateCspKey(context.CryptoKeyService, KeyInfo.Id.Name!, true, KeyInfo.Exportable);
            }

            // CSP root keys are opened as the signature key pair, the same key number used when
            // deleting.
            var getResult = context.CryptoKeyService
                .OpenCspKey(KeyInfo.Id.Name!, KeyNumber.Signature)
                .MapFailure(ex => new CertificateServiceException(ex.Message, ex));
            if (getResult.IsOk)
            {
                return getResult;
            }
            return context.CertificateService.CreateRootCertificateCspKey(context.CryptoKeyService, KeyInfo.Id.Name!, false, KeyInfo.Exportable);
        }

        internal override Result<Unit, CertificateServiceException> DeleteCspKey(Context context)
        {
            if (KeyInfo == null)
            {
                return new CertificateServiceException("No key info available");
            }

            // Deletes only the signature key pair under the configured key name.
            return context.CryptoKeyService
                .DeleteCspKey(KeyInfo.Id.Name!, KeyNumber.Signature)
                .MapFailure<CertificateServiceException, CryptoKeyServiceException>(ex => new CertificateServiceException(ex.Message, ex));
        }

        /// <summary>
        /// Creates or rotates a self-signed root certificate according to this descriptor.
        /// </summary>
        /// <param name="context">The context with relevant services.</param>
        /// <param name="verificationOptions">The options used to verify an existing certificate.</param>
        /// <param name="trustCreation">If <c>true</c>, omit certificate validity check and initiate certificate creation without delay.</param>
        /// <returns>The result of service operation</returns>
        public Result<X509Certificate2, CertificateServiceException> CreateOrRotateCertificate(
            Context context,
            CertificateVerificationOptions verificationOptions,
            bool trustCreation
        )
        {
            if (!CanCreateCertificate())
            {
                return new CertificateServiceException($"This certificate descriptor `{this}` cannot create certificates");
            }

            context.Logger.LogInfo($"Checking whether creation or rotation of self-signed root certificate '{CertificateInfo.Id}' is necessary");

            // With trustCreation set, an existing valid certificate is never reused and a new one
            // is always created.
            if (!trustCreation)
            {
                var certificateResult = GetValidCertificate(context, verificationOptions);
                if (certificateResult.IsOk)
                {
                    return certificateResult;
                }
            }

            // Rotation always passes forceCreate true, so a new key is requested rather than the
            // stored one being opened.
            var createCertificateResult = CreateCertificate(context, true);
            if (!createCertificateResult.IsOk)
            {
                return createCertificateResult.Failure!;
            }
            var certificate = createCertificateResult.Value!;

            var storeResult = InstallCertificate(context, certificate, true);
            if (!storeResult.IsOk)
            {
                return storeResult.Failure!;
            }

            // Old certificates are removed only after the new one is installed, so a failed
            // install leaves them in place. A failure to remove them is only logged, and the new
            // certificate is still returned.
            UninstallCertificates(context, CertificatePredicates.IsObsolete(certificate))
                .OnFailure(context.Logger.LogWarning);

            return certificate;
        }
    }
}
