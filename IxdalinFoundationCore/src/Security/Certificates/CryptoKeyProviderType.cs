namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// The kind of key storage a key lives in: a CNG key storage provider or a CAPI (CSP) key container.
/// </summary>
public enum CryptoKeyProviderType
{
    Cng,
    Csp
}
