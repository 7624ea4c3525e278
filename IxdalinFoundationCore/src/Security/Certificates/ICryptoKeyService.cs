/*
 * Declares opening, creating and deleting named keys in two forms: CNG keys as CngKey, and CSP
 * keys as RSACryptoServiceProvider, which also take a KeyNumber. Each outcome is a Result carrying
 * a CryptoKeyServiceException on failure. Creation takes a length in bits, an optional
 * FileSecurity for the key file, and whether to delete an existing key of that name.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// CNG and CSP key operations, as <see cref="CryptoKeyService"/> performs them.
/// </summary>
public interface ICryptoKeyService
{
    Result<CngKey, CryptoKeyServiceException> OpenCngKey(string keyName);

    Result<CngKey, CryptoKeyServiceException> CreateCngKey(string keyName, int keyLengthInBits, CngKeyUsages keyUsage, FileSecurity? keyFileSecurityDescriptor, bool deleteKeyIfExists, CngExportPolicies keyExportPolicy);

    Result<Unit, CryptoKeyServiceException> DeleteCngKey(string keyName);

    /// <summary>
    /// The bool sits inside a Result, so a failed check is kept apart from a key that does not
    /// exist.
    /// </summary>
    Result<bool, CryptoKeyServiceException> ExistsCngKey(string keyName);

    Result<RSACryptoServiceProvider, CryptoKeyServiceException> OpenCspKey(string keyName, KeyNumber keyNumber);

    Result<RSACryptoServiceProvider, CryptoKeyServiceException> CreateCspKey(string keyName, int keyLengthInBits, KeyNumber keyNumber, FileSecurity? keyFileSecurityDescriptor, bool deleteKeyIfExists, bool exportable);

    Result<Unit, CryptoKeyServiceException> DeleteCspKey(string keyName, KeyNumber keyNumber);
}
