using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ixdalin.Foundation.Core.Collections.Generic;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// The settings to use when verifying a X509 certificate.
/// </summary>
public readonly record struct CertificateVerificationOptions
{
    /// <summary>
    /// Gets an instance will all members set to their defaults.
    /// </summary>
    public static readonly CertificateVerificationOptions Empty = new();

    /// <summary>
    /// default(CertificateVerificationOptions) leaves every field null, the same state as
    /// Empty and the parameterless constructor, so all three compare equal.
    /// </summary>
    private readonly DateTime? _verificationTime;
    private readonly IReadOnlyList<string>? _expectedSubjectAlternativeNames;
    private readonly IReadOnlyList<string>? _containsSubjectAlternativeNames;
    private readonly Action<X509ChainPolicy>? _configureChainPolicy;

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateVerificationOptions"/> class with
    /// all members set to their defaults.
    /// </summary>
    public CertificateVerificationOptions()
        : this(null, null, null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateVerificationOptions"/> class. 
    /// </summary>
    /// <param name="verificationTime">An override for the current time when verifying certificate
    /// validity.</param>
    /// <param name="expectedSubjectAlternativeNames">The exact expected subject alternative names.
    /// If <see langword="null"/> no subject alternative names will be verified.</param>
    /// <param name="containsSubjectAlternativeNames">The subject alternative names to verify are
    /// contained within the certificate.</param>
    /// <param name="configureChainPolicy">An action to allow for extra configuration.</param>
    public CertificateVerificationOptions(
        DateTime? verificationTime,
        IReadOnlyList<string>? expectedSubjectAlternativeNames,
        IReadOnlyList<string>? containsSubjectAlternativeNames,
        Action<X509ChainPolicy>? configureChainPolicy)
    {
        // Assigning through the init accessors makes the constructor run the same checks as an
        // object initializer.
        VerificationTime = verificationTime;
        ExpectedSubjectAlternativeNames = expectedSubjectAlternativeNames;
        ContainsSubjectAlternativeNames = containsSubjectAlternativeNames;
        ConfigureChainPolicy = configureChainPolicy;
    }

    /// <summary>
    /// Gets the override for the current time when verifying certificate validity.
    /// </summary>
    /// <remarks>
    /// Usual use should leave this to its default, which is <see langword="null"/>, which says
    /// "no override".
    /// </remarks>
    public DateTime? VerificationTime
    {
        get => _verificationTime;
        // Null stays null and means no override. Any other value goes through
        // Arguments.ThrowIfDateTimeKindNotUtc first. Errors name the parameter "value", not the
        // constructor's argument.
        init => _verificationTime = value is null
            ? null
            : Arguments.ThrowIfDateTimeKindNotUtc(value.GetValueOrDefault(), nameof(value));
    }

    /// <summary>
    /// Gets the expected subject alternative names.
    /// </summary>
    public IReadOnlyList<string>? ExpectedSubjectAlternativeNames
    {
        get => _expectedSubjectAlternativeNames;
        // Null means subject alternative names are not matched. An empty list is not null and is
        // kept. The list goes through Arguments.ThrowIfContainsNull, then ToValueArray, before it
        // is stored.
        init => _expectedSubjectAlternativeNames = value is null
            ? null
            : Arguments.ThrowIfContainsNull(value, nameof(value)).ToValueArray();
    }

    /// <summary>
    /// Gets the subject alternative names that the certificate must contain.
    /// </summary>
    public IReadOnlyList<string>? ContainsSubjectAlternativeNames
    {
        get => _containsSubjectAlternativeNames;
        // Follows the same rules as ExpectedSubjectAlternativeNames. The two lists are set
        // independently.
        init => _containsSubjectAlternativeNames = value is null
            ? null
            : Arguments.ThrowIfContainsNull(value, nameof(value)).ToValueArray();
    }

    /// <summary>
    /// Gets an action to allow for extra configuration.
    /// </summary>
    public Action<X509ChainPolicy>? ConfigureChainPolicy
    {
        get => _configureChainPolicy;
        // Stored without checks. Null means no extra chain policy setup.
        init => _configureChainPolicy = value;
    }

    /// <summary>
    /// Gets a value indicating whether subject alternative names is to be verified, which is so
    /// whenever either list of names is set.
    /// </summary>
    public bool VerifySubjectAlternativeNames => _expectedSubjectAlternativeNames != null || _containsSubjectAlternativeNames != null;

    /// <summary>
    /// Returns a new <see cref="string"/> that represents the current instance.
    /// </summary>
    /// <returns>Returns a new <see cref="string"/> that represents the current instance.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Style",
        "IDE0080: Suppression is unnecessary",
        Justification = "Building for netstandard2.0")]
    public override string ToString()
    {
        // Follows the record format. For Empty this gives "CertificateVerificationOptions {
        // VerificationTime = , ... }", because null members append nothing after " = ".
        var builder = new StringBuilder();
        builder.Append(nameof(CertificateVerificationOptions));
        builder.Append(" { ");

        // PrintMembers always returns true, so a space always comes before the closing brace.
        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(VerificationTime));
        builder.Append(" = ");
        builder.Append(VerificationTime);

        builder.Append(", ");
        builder.Append(nameof(ExpectedSubjectAlternativeNames));
        builder.Append(" = ");
        // Lists and the delegate print through their own ToString, not their elements.
        builder.Append(ExpectedSubjectAlternativeNames);

        builder.Append(", ");
        builder.Append(nameof(ContainsSubjectAlternativeNames));
        builder.Append(" = ");
        builder.Append(ContainsSubjectAlternativeNames);

        builder.Append(", ");
        builder.Append(nameof(ConfigureChainPolicy));
        builder.Append(" = ");
        builder.Append(ConfigureChainPolicy);

        builder.Append(", ");
        builder.Append(nameof(VerifySubjectAlternativeNames));
        builder.Append(" = ");
        builder.Append(VerifySubjectAlternativeNames);

        return true;
    }
}
