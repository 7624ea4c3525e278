using System.Runtime.CompilerServices;
using System.Text;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// The identifier of a persisted crypographic key.
/// </summary>
/// <seealso cref="System.Security.Cryptography.CngKey"/>
/// <seealso cref="System.Security.Cryptography.CngKeyCreationParameters"/>
/// <seealso cref="System.Security.Cryptography.CngKeyCreationOptions.MachineKey"/>
public sealed record CryptoKeyId
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CryptoKeyId"/> class.
    /// </summary>
    /// <param name="name">The crypographic key name.</param>
    /// <param name="providerType">The crypographic key storage provider (KSP) type.</param>
    public CryptoKeyId(string name, CryptoKeyProviderType providerType)
    {
        // The name goes through Arguments.ThrowIfNullOrWhitespace, so the check runs for every
        // instance.
        Name = Arguments.ThrowIfNullOrWhitespace(name, nameof(name));
        // Any enum value is accepted, including undefined ones. Record equality compares Name
        // ordinally, so names that differ only in case are distinct keys.
        ProviderType = providerType;
    }

    /// <summary>
    /// Gets the crypographic key name.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the crypographic key storage provider (KSP) type.
    /// </summary>
    public CryptoKeyProviderType ProviderType { get; }

    /// <summary>
    /// Returns a new <see cref="string"/> that represents the current instance.
    /// </summary>
    /// <returns>Returns a new <see cref="string"/> that represents the current instance.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Style",
        "IDE0080: Suppression is unnecessary",
        Justification = "Building for netstandard2.0")]
#pragma warning disable CA1033
    public override string ToString()
#pragma warning restore CA1033
    {
        var builder = new StringBuilder();
        builder.Append(nameof(CryptoKeyId));
        builder.Append(" { ");

        if (PrintMembers(builder))
            builder.Append(' ');

        builder.Append('}');

        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of letting a deep call chain overflow
        // the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append(Name);
        builder.Append(", ");
        builder.Append(nameof(ProviderType));
        builder.Append(" = ");
        // Appends the enum member name. An undefined value prints as its number.
        builder.Append(ProviderType);

        return true;
    }
}
