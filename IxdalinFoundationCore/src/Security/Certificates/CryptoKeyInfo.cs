/*
 * Pairs a crypto key identifier with whether that key is exportable.
 */
using System.Security.Cryptography;

namespace Ixdalin.Foundation.Core.Security.Certificates;

public sealed record CryptoKeyInfo(CryptoKeyId Id, bool Exportable)
{
    public bool Exportable { get; } = Exportable;
}
