namespace Ixdalin.Foundation.Core.Security.Certificates;

using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Foundation.Core.Collections.Generic;
using Ixdalin.Foundation.Core.Logging;

/// <summary>
/// Describes a certificate per <see cref="CertificateInfo"/> and is used in manipulation of this certificate.
/// </summary>
public abstract record CertificateDescriptor
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateDescriptor"/> record.
    /// </summary>
    /// <param name="certificateInfo">The certificate info. Must not be empty.</param>
    /// <param name="validityDurationMaximum">The maximum validity duration of a certificate to create.</param>
    /// <param name="additionalInstallStores">The stores to install the certificate in addition.</param>
    /// <param name="additionalUninstallStores">The stores to uninstall the certificate in addition.</param>
    /// <param name="keyInfo">The key info.</param>
    protected CertificateDescriptor(
        CertificateInfo certificateInfo,
        TimeSpan? validityDurationMaximum,
        IEnumerable<StoreInfo> additionalInstallStores,
        IEnumerable<StoreInfo> additionalUninstallStores,
        CryptoKeyInfo keyInfo)
    {
        // CertificateInfo must be assigned before the two store lists below. Their init accessors
        // call ValidatedAdditionalStoreInfos, which reads this.CertificateInfo.StoreInfo to
        // exclude the primary store. Moving this assignment later would make that exclusion read
        // an unassigned value.
        this.CertificateInfo = Arguments.ThrowIf(
            certificateInfo,
            value => value == CertificateInfo.Empty,
            nameof(certificateInfo),
            "Certificate info cannot be empty");
        // This goes through the init accessor, so zero or negative durations throw here. Null is
        // accepted and means the global maximum applies.
        this.ValidityDurationMaximum = validityDurationMaximum;
        // A list passed in is used as is and anything else is materialized once. Either way, the
        // init accessor then excludes the primary store, removes duplicates and sorts the stores.
        this.AdditionalInstallStores = additionalInstallStores as IReadOnlyList<StoreInfo>
            ?? additionalInstallStores.ToArray();
        this.AdditionalUninstallStores = additionalUninstallStores as IReadOnlyList<StoreInfo>
            ?? additionalUninstallStores.ToArray();
        // KeyInfo is not validated and may be null. DeleteKey and DeleteCngKey check for that
        // case.
        this.KeyInfo = keyInfo;
    }

    /// <summary>
    /// Gets the <see cref="CertificateInfo"/> of the certificate this <see cref="CertificateDescriptor"/> describes.
    /// </summary>
    public CertificateInfo CertificateInfo
    {
        get
        {
            return this._certificateInfo;
        }

        init
        {
            this._certificateInfo = value;
        }
    }

    /// <summary>
    /// Gets the <see cref="CryptoKeyInfo"/> of the key this <see cref="CertificateDescriptor"/> describes.
    /// </summary>
    public CryptoKeyInfo KeyInfo
    {
        get
        {
            return this._keyInfo;
        }

        init
        {
            this._keyInfo = value;
        }
    }

    /// <summary>
    /// Gets the name of the key associated with this <see cref="CertificateDescriptor"/>.
    /// </summary>
    [System.Obsolete("Get the key name from KeyInfo.Id.Name property.")]
    public string? KeyName
    {
        get
        {
            return this.KeyInfo?.Id.Name;
        }
    }

    /// <summary>
    /// Gets the <see cref="StoreInfo"/> instances to install this certificate in addition.
    /// </summary>
    public IReadOnlyList<StoreInfo> AdditionalInstallStores
    {
        get
        {
            return this._additionalInstallStores;
        }

        init
        {
            // The stored list never contains CertificateInfo.StoreInfo and is sorted and distinct.
            // Equality and hashing compare this normalized form, so the same stores given in a
            // different order or with repeats give equal descriptors.
            this._additionalInstallStores = this.ValidatedAdditionalStoreInfos(value);
        }
    }

    /// <summary>
    /// Gets the <see cref="StoreInfo"/> instances to uninstall this certificate in addition.
    /// </summary>
    public IReadOnlyList<StoreInfo> AdditionalUninstallStores
    {
        get
        {
            return this._additionalUninstallStores;
        }

        init
        {
            this._additionalUninstallStores = this.ValidatedAdditionalStoreInfos(value);
        }
    }

    /// <summary>
    /// Gets the maximum validity duration of a certificate to create.
    /// </summary>
    public TimeSpan? ValidityDurationMaximum
    {
        get
        {
            return this._validityDurationMaximum;
        }

        init
        {
            // Validation runs on every init, including `with` expressions. Derived copies
            // therefore cannot hold a non-positive duration.
            this._validityDurationMaximum = ValidatedValidityDurationMaximum(value);
        }
    }

    /// <summary>
    /// Gets all possible stores where a certificate pertaining to this <see cref="CertificateDescriptor"/> can be
    /// looked for. This is a union of the <see cref="AdditionalInstallStores"/>, the <see cref="CertificateInfo"/>'s
    /// store and the <see cref="AdditionalUninstallStores"/>.
    /// </summary>
    /// <returns>Returns the <see cref="StoreInfo"/>.</returns>
    public IEnumerable<StoreInfo> GetAllStores()
    {
        // Union removes stores that appear in both the install and uninstall lists. Each store is
        // then searched or cleaned once, in a stable sorted order.
        return this.GetInstallStores()
            .Union(this.AdditionalUninstallStores)
            .OrderBy(x => x);
    }

    /// <summary>
    /// Gets the <see cref="StoreInfo"/> instances where certificates will be installed.
    /// </summary>
    /// <returns>Returns the <see cref="StoreInfo"/>.</returns>
    public IEnumerable<StoreInfo> GetInstallStores()
    {
        // The primary store is appended back here because validation stripped it from the
        // additional list. Distinct keeps it from appearing twice if a list was supplied without
        // going through validation.
        return this.AdditionalInstallStores
            .Append(this.CertificateInfo.StoreInfo)
            .Distinct()
            .OrderBy(x => x);
    }

    /// <summary>
    /// Gets <see cref="StoreInfo"/> instances where certificates can be found with this
    /// <see cref="CertificateDescriptor"/>. The result is a dictionary whose keys are the <see cref="StoreInfo"/>
    /// instances where this descriptor could look for certificates and whose values are the index of the
    /// found certificates in these stores.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="predicate">A predicate which the returned certificates must satisfy. Can be null, which is equivalent
    /// to a constant <c>true</c> predicate.</param>
    /// <returns>Returns the found certificates.</returns>
    public IDictionary<StoreInfo, Result<System.Security.Cryptography.X509Certificates.X509Certificate2[], CertificateServiceException>> FindCertificates(
        Context context,
        Func<System.Security.Cryptography.X509Certificates.X509Certificate2, bool>? predicate = null)
    {
        return context.CertificateService.FindAllCertificates(
            this.GetAllStores(),
            this.CertificateInfo.Id,
            predicate);
    }

    /// <summary>
    /// Gets <see cref="StoreInfo"/> instances where certificates can be found with this
    /// <see cref="CertificateDescriptor"/>. The result is a dictionary whose keys are the <see cref="StoreInfo"/>
    /// instances where this descriptor could look for certificates and whose values are the index of the
    /// found certificates in these stores.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="valid">If set to <c>true</c> only valid certificates are found. If set to <c>false</c> only
    /// invalid certificates are found.</param>
    /// <param name="options">The options for verifying validity of certificates. Can be <c>null</c> to only check
    /// for general validity.</param>
    /// <returns>Returns the found certificates.</returns>
    public IDictionary<StoreInfo, Result<System.Security.Cryptography.X509Certificates.X509Certificate2[], CertificateServiceException>> FindCertificates(
        Context context,
        bool valid,
        CertificateVerificationOptions options)
    {
        // The descriptor's required names are merged in before the predicate is built. This way
        // both the valid and the invalid search judge certificates against the same name set.
        options = UpdateWithRequiredSubjectAlternativeNames(options, this.GetRequiredSubjectAlternativeNames());

        return this.FindCertificates(
            context,
            valid ? CertificatePredicates.IsValid(options, context.Logger)
              : CertificatePredicates.Not(CertificatePredicates.IsValid(options, context.Logger)));
    }

    /// <summary>
    /// Gets the first valid certificate matching this <see cref="CertificateDescriptor"/>, searching all stores
    /// this descriptor could look for certificates in.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="options">The options for verifying validity of certificates.</param>
    /// <returns>Returns the found certificate.</returns>
    public Result<System.Security.Cryptography.X509Certificates.X509Certificate2, CertificateServiceException> GetValidCertificate(
        Context context,
        CertificateVerificationOptions options)
    {
        // The options are logged after the merge in FindCertificates runs, so the required names
        // added there do not appear in this message.
        context.Logger.LogDebug($"Searching for valid certificate matching '{this.CertificateInfo.Id}': {options}");

        // The results from all stores are flattened into one sequence and ordered before the first
        // success is picked. OrderCertificates therefore decides which certificate wins when
        // several stores hold a valid match.
        var foundCertificates = CertificateHelper.OrderCertificates(
                CertificateHelper.FlattenFoundCertificates(this.FindCertificates(context, true, options)))
            .ToArray();

        // Only successful entries with a non-null value are taken. A store lookup that failed does
        // not stop a later store from supplying the certificate.
        if (foundCertificates.Select(entry => entry.Item2)
            .Where(entry => entry.IsOk)
            .Select(entry => entry.Value)
            .FirstOrDefault() is { } foundCertificate)
        {
            return foundCertificate;
        }

        // This is reached only when no store produced a certificate. Each failed store lookup is
        // kept as an inner error, and the list is empty when the searches succeeded but found
        // nothing valid.
        return new CertificateServiceException(
            $"No valid certificate found for '{this.CertificateInfo.Id}'",
            foundCertificates.Where(entry => !entry.Item2.IsOk)
            .Select(entry => entry.Item2.Failure));
    }

    /// <summary>
    /// Returns a string representation of this record listing its property values.
    /// </summary>
    /// <returns>Returns the string representation.</returns>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("CertificateDescriptor");
        sb.Append(" { ");

        // PrintMembers always returns true here, so the space before the closing brace is always
        // written.
        if (this.PrintMembers(sb))
        {
            // Append separator
            sb.Append(' ');
        }

        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Appends the property values of the synthesized ToString implementation to the provided string builder.
    /// </summary>
    /// <param name="builder">The string builder to append the property values to.</param>
    /// <returns>Returns a value indicating whether any properties have been appended.</returns>
    protected virtual bool PrintMembers(System.Text.StringBuilder builder)
    {
        // This throws InsufficientExecutionStackException instead of overflowing the stack when
        // nested ToString calls recurse deeply.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("CertificateInfo = ");
        builder.Append(this.CertificateInfo.ToString());
        builder.Append(", KeyInfo = ");
        builder.Append(this.KeyInfo);
        builder.Append(", KeyName = ");
        // This reads the obsolete KeyName, which yields null when KeyInfo is null. Append then
        // adds nothing after the label.
        builder.Append(this.KeyName);
        builder.Append(", AdditionalInstallStores = ");
        builder.Append(this.AdditionalInstallStores);
        builder.Append(", AdditionalUninstallStores = ");
        builder.Append(this.AdditionalUninstallStores);
        builder.Append(", ValidityDurationMaximum = ");
        builder.Append(this.ValidityDurationMaximum.ToString());
        return true;
    }

    /// <summary>
    /// Returns the hash code of this record.
    /// </summary>
    /// <returns>The hash code that was computed.</returns>
    public override int GetHashCode()
    {
        // This hashes exactly the fields that Equals compares. Adding a field to one of the two
        // without the other would break dictionary and set behaviour for descriptors.
        var hashCode = System.Collections.Generic.EqualityComparer<Type>
            .Default.GetHashCode(this.EqualityContract);
        // HashCodeBuilder.DefaultMultiplier is the multiplier used to combine the field hashes one
        // after another. The field order matters only for the value produced, not for correctness.
        hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<TimeSpan?>
            .Default.GetHashCode(this._validityDurationMaximum);
        hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<
            IReadOnlyList<StoreInfo>>
            .Default.GetHashCode(this._additionalInstallStores);
        hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<
            IReadOnlyList<StoreInfo>>
            .Default.GetHashCode(this._additionalUninstallStores);
        hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<
            CertificateInfo>
            .Default.GetHashCode(this._certificateInfo);
        hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<
            CryptoKeyInfo>
            .Default.GetHashCode(this._keyInfo);
        return hashCode;
    }

    /// <summary>
    /// Compares the record against another record. To be equal the other record must have the same concrete type
    /// and the properties must have the same values.
    /// </summary>
    /// <param name="other">The other record.</param>
    /// <returns>Returns <c>true</c> if equal.</returns>
    public virtual bool Equals(CertificateDescriptor? other)
    {
        // Comparing EqualityContract makes two different derived descriptor types unequal even
        // when all base fields match.
        return object.ReferenceEquals(this, other) || (other != null &&
            this.EqualityContract == other.EqualityContract &&
            System.Collections.Generic.EqualityComparer<TimeSpan?>
            .Default.Equals(this._validityDurationMaximum,
            other._validityDurationMaximum) &&
            System.Collections.Generic.EqualityComparer<
            IReadOnlyList<StoreInfo>>.Default
            .Equals(this._additionalInstallStores, other._additionalInstallStores) &&
            System.Collections.Generic.EqualityComparer<
            IReadOnlyList<StoreInfo>>.Default
            .Equals(this._additionalUninstallStores, other._additionalUninstallStores) &&
            System.Collections.Generic.EqualityComparer<
            CertificateInfo>.Default
            .Equals(this._certificateInfo, other._certificateInfo) &&
            System.Collections.Generic.EqualityComparer<
            CryptoKeyInfo>.Default
            .Equals(this._keyInfo, other._keyInfo));
    }

    /// <summary>
    /// Copy constructor. Initializes the properties from the provided instance.
    /// </summary>
    /// <param name="original">The instance to initialize the properties from.</param>
    protected CertificateDescriptor(CertificateDescriptor original)
    {
        // Fields are copied directly, bypassing the validating init accessors. This is sound only
        // because the original was already validated. The store lists are shared between the
        // copies, not cloned.
        this._validityDurationMaximum = original._validityDurationMaximum;
        this._additionalInstallStores = original._additionalInstallStores;
        this._additionalUninstallStores = original._additionalUninstallStores;
        this._certificateInfo = original._certificateInfo;
        this._keyInfo = original._keyInfo;
    }

    /// <summary>
    /// A context for certificate descriptor operations.
    /// </summary>
    /// <remarks>Instantiates a new context object.</remarks>
    /// <param name="logger">A logger to use, can be <c>null</c>.</param>
    /// <param name="certificateService">The optional <see cref="ICertificateService"/> to use. If <c>null</c> a
    /// default service instance is used.</param>
    /// <param name="cryptoKeyService">The optional <see cref="ICryptoKeyService"/> to use. If <c>null</c> a
    /// default service instance is used.</param>
    public readonly struct Context(
        DelegateLogger? logger,
        ICertificateService? certificateService = null,
        ICryptoKeyService? cryptoKeyService = null) : IEquatable<Context>
    {
        /// <summary>
        /// A logger.
        /// </summary>
        private readonly DelegateLogger _logger = logger ?? DelegateLogger.None;

        /// <summary>
        /// A certificate service.
        /// </summary>
        private readonly ICertificateService _certificateService = certificateService ??
            new CertificateService(logger ?? DelegateLogger.None);

        /// <summary>
        /// A crypto key service.
        /// </summary>
        private readonly ICryptoKeyService _cryptoKeyService = cryptoKeyService ??
            new CryptoKeyService(logger ?? DelegateLogger.None);

        /// <summary>
        /// Gets the logger.
        /// </summary>
        public DelegateLogger Logger
        {
            get
            {
                return this._logger;
            }
        }

        /// <summary>
        /// Gets provides certificate services.
        /// </summary>
        public ICertificateService CertificateService
        {
            get
            {
                return this._certificateService;
            }
        }

        /// <summary>
        /// Gets provides cryptographic key services.
        /// </summary>
        public ICryptoKeyService CryptoKeyService
        {
            get
            {
                return this._cryptoKeyService;
            }
        }

        /// <summary>
        /// Returns a string representation of this struct listing its property values.
        /// </summary>
        /// <returns>Returns the string representation.</returns>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("Context");
            sb.Append(" { ");

            if (this.PrintMembers(sb))
            {
                // Append separator
                sb.Append(' ');
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Appends the property values of the synthesized ToString implementation to the provided string builder.
        /// </summary>
        /// <param name="builder">The string builder to append the property values to.</param>
        /// <returns>Returns a value indicating whether any properties have been appended.</returns>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Logger = ");
            builder.Append(this.Logger.ToString());
            builder.Append(", CertificateService = ");
            builder.Append(this.CertificateService);
            builder.Append(", CryptoKeyService = ");
            builder.Append(this.CryptoKeyService);
            return true;
        }

        /// <summary>
        /// Returns the hash code of this struct.
        /// </summary>
        /// <returns>The hash code that was computed.</returns>
        public override int GetHashCode()
        {
            // This hashes the same three fields that Equals compares. Two contexts are equal only
            // when they share equal logger and service instances.
            var hashCode = System.Collections.Generic.EqualityComparer<DelegateLogger>
                .Default.GetHashCode(this._logger);
            hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<ICertificateService>
                .Default.GetHashCode(this._certificateService);
            hashCode = hashCode * HashCodeBuilder.DefaultMultiplier + System.Collections.Generic.EqualityComparer<ICryptoKeyService>
                .Default.GetHashCode(this._cryptoKeyService);
            return hashCode;
        }

        /// <summary>
        /// Compares the struct against another object. To be equal the object must have the same concrete type
        /// and the properties must have the same values.
        /// </summary>
        /// <param name="obj">The other object.</param>
        /// <returns>Returns <c>true</c> if equal.</returns>
        public override bool Equals(object? obj)
        {
            return obj is Context other && this.Equals(other);
        }

        /// <summary>
        /// Compares the struct against another struct. To be equal the properties must have the same values.
        /// </summary>
        /// <param name="other">The other struct.</param>
        /// <returns>Returns <c>true</c> if equal.</returns>
        public bool Equals(Context other)
        {
            return System.Collections.Generic.EqualityComparer<DelegateLogger>
                .Default.Equals(this._logger, other._logger) &&
            System.Collections.Generic.EqualityComparer<ICertificateService>
                .Default.Equals(this._certificateService, other._certificateService) &&
            System.Collections.Generic.EqualityComparer<ICryptoKeyService>
                .Default.Equals(this._cryptoKeyService, other._cryptoKeyService);
        }
    }

    /// <summary>
    /// Gets all subject alternative names which are required to be contained in a compatible certificate.
    /// </summary>
    /// <param name="logger">A optional logger to track the process of generating the subject alternative names.</param>
    /// <returns>Returns the array of required subject alternate names.</returns>
    public abstract string[] GetRequiredSubjectAlternativeNames(DelegateLogger? logger = null);

    /// <summary>
    /// Checks if a certificate can be created based on this descriptor.
    /// </summary>
    /// <returns>Returns <c>true</c> if a certificate can be created.</returns>
    public abstract bool CanCreateCertificate();

    /// <summary>
    /// Creates or opens the key associated with this <see cref="CertificateDescriptor"/>.
    /// For example, may create or open a <see cref="System.Security.Cryptography.CngKey"/>
    /// or <see cref="System.Security.Cryptography.CspKeyContainerInfo"/>.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="forceCreate">If set to <c>true</c> always create the key. Otherwise only create the key if it does
    /// not already exist.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.
    /// The result can be the created or opened <see cref="System.Security.Cryptography.CngKey"/>.</returns>
    /// <exception cref="CertificateServiceException">When the created key does not have any
    /// <see cref="System.Security.Cryptography.CngKey"/> which this exception wraps.</exception>
    public abstract Result<System.Security.Cryptography.CngKey, CertificateServiceException>
        CreateOrOpenCngKey(Context context, bool forceCreate);

    /// <summary>
    /// Creates or opens the key associated with this <see cref="CertificateDescriptor"/>.
    /// For example, may create or open a <see cref="System.Security.Cryptography.CngKey"/>
    /// or <see cref="System.Security.Cryptography.CspKeyContainerInfo"/>.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="forceCreate">If set to <c>true</c> always create the key. Otherwise only create the key if it does
    /// not already exist.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.
    /// The result can be the created or opened <see cref="System.Security.Cryptography.RSACryptoServiceProvider"/>.
    /// </returns>
    /// <exception cref="CertificateServiceException">When the created key does not have any
    /// <see cref="System.Security.Cryptography.RSACryptoServiceProvider"/> which this exception wraps.</exception>
    public abstract Result<System.Security.Cryptography.RSACryptoServiceProvider, CertificateServiceException>
        CreateOrOpenCspKey(Context context, bool forceCreate);

    /// <summary>
    /// Deletes the CSP key associated with this <see cref="CertificateDescriptor"/>.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.</returns>
    internal abstract Result<Unit, CertificateServiceException> DeleteCspKey(Context context);

    /// <summary>
    /// Deletes the key associated with this <see cref="CertificateDescriptor"/>.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.</returns>
    public Result<Unit, CertificateServiceException> DeleteKey(Context context)
    {
        // A missing key is reported as a failed result rather than an exception. Callers check
        // IsOk either way.
        if (this.KeyInfo is null)
        {
            return new CertificateServiceException("No key info available");
        }

        // The provider type picks the deletion path. Any value other than Cng or Csp is returned
        // as a failure, not thrown.
        return this.KeyInfo.Id.ProviderType switch
        {
            CryptoKeyProviderType.Cng => this.DeleteCngKey(context),
            CryptoKeyProviderType.Csp => this.DeleteCspKey(context),
            _ => new CertificateServiceException($"Unsupported key provider type: {this.KeyInfo.Id.ProviderType}"),
        };
    }

    /// <summary>
    /// Deletes the CNG key associated with this <see cref="CertificateDescriptor"/>.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.</returns>
    internal Result<Unit, CertificateServiceException> DeleteCngKey(Context context)
    {
        if (this.KeyInfo is null)
        {
            return new CertificateServiceException("No key info available");
        }

        // Failures from the key service are rewrapped with the original as the inner exception.
        // Callers see a single exception type.
        return context.CryptoKeyService.DeleteCngKey(this.KeyInfo.Id.Name)
            .MapFailure(ex => new CertificateServiceException(ex.Message, ex));
    }

    /// <summary>
    /// Installs the provided <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/> certificate.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="certificate">The certificate to install.</param>
    /// <param name="validate">If set to <c>true</c> attempt to validate the certificate.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.</returns>
    public Result<Unit, CertificateServiceException> InstallCertificate(
        Context context,
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
        bool validate)
    {
        // A null certificate throws. A certificate that does not match the descriptor's Id is
        // returned as a failure instead.
        Arguments.ThrowIfNull(certificate, nameof(certificate));
        if (!this.CertificateInfo.Id.MatchesCertificate(certificate))
        {
            return new CertificateServiceException(
                $"The certificate {CertificateHelper.ToLogString(certificate)} does not match '{this.CertificateInfo.Id}'");
        }

        // Installing targets the primary store plus the additional install stores, never the
        // additional uninstall stores. Those are reached only through GetAllStores, when searching
        // and uninstalling.
        return context.CertificateService.InstallCertificate(certificate, this.GetInstallStores(), validate);
    }

    /// <summary>
    /// Uninstalls certificates matching the specified predicate.
    /// </summary>
    /// <param name="context">The environment.</param>
    /// <param name="predicate">The predicate. Can be <c>null</c>, which is equivalent to a constant
    /// <c>true</c> predicate.</param>
    /// <returns>Returns the <see cref="Result{T, TError}"/> describing the outcome of the operation.</returns>
    public Result<Unit, CertificateServiceException> UninstallCertificates(
        Context context,
        Func<System.Security.Cryptography.X509Certificates.X509Certificate2, bool>? predicate = null)
    {
        // Uninstalling covers every store this descriptor knows about, so a copy sitting in an
        // uninstall-only store is removed too. A null predicate removes every certificate matching
        // the Id.
        return context.CertificateService.UninstallCertificates(
            this.CertificateInfo.Id,
            this.GetAllStores(),
            predicate);
    }

    /// <summary>
    /// Calculates the <see cref="DateTimeOffset"/> validity properties for
    /// <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/> instances.
    /// </summary>
    /// <param name="notBeforeStart">The earliest start time, or <c>null</c> to start now.</param>
    /// <param name="notAfterLimit">The latest not after time, or <c>null</c>.</param>
    /// <param name="now">The current time.</param>
    /// <param name="validityDurationMaximum">The maximum validity duration override, or <c>null</c> to use <see cref="Constants.CertificateValidityDurationMaximum"/>.</param>
    /// <returns>Returns the adjusted <see cref="DateTimeOffset"/> pair for use with the
    /// <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2.NotBefore"/>
    /// and <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2.NotAfter"/> properties.</returns>
    internal static (DateTimeOffset notBefore, DateTimeOffset notAfter) CalculateValidityDateTimeOffsets(
        DateTimeOffset? notBeforeStart,
        DateTimeOffset? notAfterLimit,
        DateTimeOffset now,
        TimeSpan? validityDurationMaximum)
    {
        // A null start means the window opens at `now`.
        var effectiveNotBeforeStart = notBeforeStart ?? now;
        // A null limit defaults to start plus the global maximum. This limit is counted from the
        // requested start, while the duration below is counted from the actual notBefore.
        var effectiveNotAfterLimit = notAfterLimit ?? (effectiveNotBeforeStart + Constants.CertificateValidityDurationMaximum);
        var validityDuration = validityDurationMaximum ?? Constants.CertificateValidityDurationMaximum;

        // A per-descriptor maximum larger than the global constant is cut down to the constant, so
        // overrides can only shorten the validity.
        if (validityDuration > Constants.CertificateValidityDurationMaximum)
        {
            validityDuration = Constants.CertificateValidityDurationMaximum;
        }

        // The start is the later of `now` and the requested start, so a start in the past is
        // raised to now. Example: now = T and start = T+2d give notBefore = T+2d. Start = T-5d
        // gives notBefore = T.
        var notBefore = now;
        if (notBefore < effectiveNotBeforeStart)
        {
            notBefore = effectiveNotBeforeStart;
        }

        // The end is notBefore plus the duration, capped at the limit. Example: notBefore = T+2d
        // and duration = 10d give T+12d. With a limit of T+5d the result is T+5d instead.
        var notAfter = notBefore + validityDuration;
        if (notAfter > effectiveNotAfterLimit)
        {
            notAfter = effectiveNotAfterLimit;
        }

        return (notBefore, notAfter);
    }

    /// <summary>
    /// Validates the maximum validity duration.
    /// </summary>
    /// <param name="validityDurationMaximum">The value.</param>
    /// <returns>Returns the validated value.</returns>
    private static TimeSpan? ValidatedValidityDurationMaximum(TimeSpan? validityDurationMaximum)
    {
        // Null passes, because a lifted comparison with null is false. Only zero and negative
        // spans throw.
        return Arguments.ThrowIf(
            validityDurationMaximum,
            (value) => value <= TimeSpan.Zero,
            nameof(validityDurationMaximum),
            "Validity duration must be positive");
    }

    /// <summary>
    /// Validates the provided <see cref="StoreInfo"/> instances.
    /// <para>
    /// <list type="number">
    /// <item>Checks for <c>null</c>.</item>
    /// <item>Removes duplicates.</item>
    /// <item>Removes the store from <see cref="CertificateInfo"/>.</item>
    /// <item>Converts to an array.</item>
    /// <item>Orders the values on store name and location.</item>
    /// </list>
    /// </para>
    /// </summary>
    /// <param name="storeInfos">The <see cref="StoreInfo"/> instances.</param>
    /// <returns>Returns the deduplicated instances.</returns>
    private Ixdalin.Foundation.Core.Collections.Generic.ValueArray<StoreInfo> ValidatedAdditionalStoreInfos(
        IEnumerable<StoreInfo> storeInfos)
    {
        // Except drops the primary store, so it is held only in CertificateInfo. Sorting makes the
        // stored order independent of the input order. A null sequence throws.
        return Arguments.ThrowIfNull(storeInfos, nameof(storeInfos))
            .Except(new[] { this.CertificateInfo.StoreInfo })
            .Distinct()
            .OrderBy(static x => x)
            .ToValueArray();
    }

    /// <summary>
    /// Merges required subject alternative names from a descriptor into a certificate verification options object.
    /// </summary>
    /// <param name="options">The options object.</param>
    /// <param name="requiredSubjectAlternativeNames">Required subject alternative names.</param>
    /// <returns>Returns a copy of the provided options instance where the names are merged in.</returns>
    internal static CertificateVerificationOptions UpdateWithRequiredSubjectAlternativeNames(
        CertificateVerificationOptions options,
        string[]? requiredSubjectAlternativeNames)
    {
        // A null name list leaves the options unchanged. An empty list still reaches the branches
        // below.
        if (requiredSubjectAlternativeNames is null)
        {
            return options;
        }

        // ExpectedSubjectAlternativeNames takes precedence. When it is set, only it receives the
        // required names and ContainsSubjectAlternativeNames is left as it was.
        var expectedSubjectAlternativeNames = options.ExpectedSubjectAlternativeNames;
        if (expectedSubjectAlternativeNames != null)
        {
            // The combined names are normalized, so a name that is both required and expected is
            // counted once.
            expectedSubjectAlternativeNames = CertificateHelper.ToNormalizedSubjectAlternativeNames(
                requiredSubjectAlternativeNames.Concat(expectedSubjectAlternativeNames));
            return options with { ExpectedSubjectAlternativeNames = expectedSubjectAlternativeNames };
        }

        // This branch runs only when no expected names are set. The required names are then added
        // to the contained names.
        var containsSubjectAlternativeNames = options.ContainsSubjectAlternativeNames;
        if (containsSubjectAlternativeNames != null)
        {
            containsSubjectAlternativeNames = CertificateHelper.ToNormalizedSubjectAlternativeNames(
                requiredSubjectAlternativeNames.Concat(containsSubjectAlternativeNames));
            return options with { ContainsSubjectAlternativeNames = containsSubjectAlternativeNames };
        }

        // With neither list set, the required names become the contained names as given. Unlike
        // the branches above, they are not normalized here.
        return options with { ContainsSubjectAlternativeNames = requiredSubjectAlternativeNames };
    }

    /// <summary>
    /// Backing field for <see cref="CertificateInfo"/>.
    /// </summary>
    private readonly CertificateInfo _certificateInfo;

    /// <summary>
    /// Backing field for <see cref="KeyInfo"/>.
    /// </summary>
    private readonly CryptoKeyInfo _keyInfo;

    /// <summary>
    /// Backing field for <see cref="ValidityDurationMaximum"/>.
    /// </summary>
    private readonly TimeSpan? _validityDurationMaximum;

    /// <summary>
    /// Backing field for <see cref="AdditionalInstallStores"/>.
    /// </summary>
    private readonly IReadOnlyList<StoreInfo> _additionalInstallStores;

    /// <summary>
    /// Backing field for <see cref="AdditionalUninstallStores"/>.
    /// </summary>
    private readonly IReadOnlyList<StoreInfo> _additionalUninstallStores;
}
