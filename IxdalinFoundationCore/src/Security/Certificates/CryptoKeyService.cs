/*
 * Wraps Windows RSA key storage behind Result-returning calls: CNG keys in the software key
 * storage provider's machine store, and legacy CSP key containers in the machine store through
 * RSACryptoServiceProvider. Each public method checks the name, logs, and turns exceptions that
 * IsCritical does not flag into a CryptoKeyServiceException failure instead of throwing. The
 * delete methods call the matching Exists method first and report success when nothing is there,
 * then open the key and remove it. Keys returned by Open and Create are disposable and left for
 * the caller to dispose.
 */
#nullable enable
#pragma warning disable IDE0034 // Simplify 'default' expression
#pragma warning disable IDE0001 // Simplify Names

namespace Ixdalin.Foundation.Core.Security.Certificates
{
    using System;
    using System.IO;
    using System.Security.AccessControl;
    using System.Security.Cryptography;

    using Ixdalin.Foundation.Core.Logging;

    /// <summary>
    /// Service that abstracts CNG and CSP key operations in order to improve testability.
    /// </summary>
    public sealed class CryptoKeyService : ICryptoKeyService
    {
        /// <summary>
        /// OR-ed into the CngPropertyOptions of the security descriptor property below, so the
        /// stored descriptor carries this flag value alongside Persist.
        /// </summary>
        private const int DaclSecurityInformation = 4;

        /// <summary>
        /// Every CNG key made by CreateCngKey uses this algorithm, whatever usage or length is
        /// requested.
        /// </summary>
        private static readonly CngAlgorithm CngAlgorithm = CngAlgorithm.Rsa;

        /// <summary>
        /// Gets the underlying logger.
        /// </summary>
        private DelegateLogger Logger { get; }

        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public CryptoKeyService(DelegateLogger logger)
        {
            this.Logger = logger;
        }

        /// <inheritdoc/>
        public Result<CngKey, CryptoKeyServiceException> OpenCngKey(string keyName)
        {
            // The name check runs outside the Result wrapper, so a bad name is not turned into a
            // failure value.
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            this.Logger.LogDebug($"Opening CNG key '{keyName}'");

            // Only the machine-scope key in the software provider is looked up; a key with the
            // same name in another provider or in user scope is not found and ends as a failure.
            return Result.FromFunc(() => CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                .MapFailure(
                    ex => new CryptoKeyServiceException($"Could not open CNG key '{keyName}'", ex));
        }

        /// <inheritdoc/>
        public Result<CngKey, CryptoKeyServiceException> CreateCngKey(string keyName, int keyLengthInBits, CngKeyUsages keyUsage, FileSecurity? keyFileSecurityDescriptor, bool deleteKeyIfExists, CngExportPolicies keyExportPolicy)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogDebug($"Creating CNG key '{keyName}'");

            try
            {
                // MachineKey is always set. OverwriteExistingKey is added only when
                // deleteKeyIfExists is true, so otherwise an existing key with this name makes
                // CngKey.Create throw, and the catch below turns that into a failure.
                var creationParameters = new CngKeyCreationParameters()
                {
                    ExportPolicy = keyExportPolicy,
                    KeyCreationOptions = CngKeyCreationOptions.MachineKey | (deleteKeyIfExists ? CngKeyCreationOptions.OverwriteExistingKey : CngKeyCreationOptions.None),
                    KeyUsage = keyUsage,
                    Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                };

                // The length is stored as the raw bytes of a 32-bit int. For example, 2048 (0x800)
                // becomes { 0x00, 0x08, 0x00, 0x00 } on a little-endian machine.
                creationParameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(keyLengthInBits), CngPropertyOptions.Persist));

                if (keyFileSecurityDescriptor is not null)
                {
                    // The descriptor is passed in its binary form, with Persist combined with the
                    // flag value from DaclSecurityInformation.
                    creationParameters.Parameters.Add(new CngProperty("Security Descr", keyFileSecurityDescriptor.GetSecurityDescriptorBinaryForm(), CngPropertyOptions.Persist | (CngPropertyOptions)DaclSecurityInformation));
                }

                // The new CngKey becomes the Result value. The caller owns it and must dispose it.
                return CngKey.Create(CngAlgorithm, keyName, creationParameters);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                // Exceptions for which IsCritical is true are not caught here and propagate to the
                // caller.
                return new CryptoKeyServiceException($"Could not create CNG key '{keyName}'", ex);
            }
        }

        /// <inheritdoc/>
        public Result<Unit, CryptoKeyServiceException> DeleteCngKey(string keyName)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogInfo($"Deleting CNG key '{keyName}'");

            // Checking first makes a delete of a missing key a success rather than an open
            // failure.
            var resultExists = ExistsCngKey(keyName);

            if (!resultExists.IsOk)
            {
                // A failed existence check stops the delete and passes the same failure on.
                return resultExists.Failure;
            }

            if (!resultExists.Value)
            {
                return Result.Ok<CryptoKeyServiceException>();
            }

            var resultOpen = OpenCngKey(keyName);

            if (!resultOpen.IsOk)
            {
                return resultOpen.Failure;
            }

            var key = resultOpen.Value;

            try
            {
                // Any exception from Delete is mapped into a failure that names the key.
                return Result.FromAction(() => key.Delete())
                    .MapFailure(ex =>
                        new CryptoKeyServiceException($"Could not delete CNG key '{keyName}'", ex));
            }
            finally
            {
                // Runs whether Delete succeeded or not, so the opened handle is released on both
                // paths.
                key?.Dispose();
            }
        }

        /// <inheritdoc/>
        public Result<bool, CryptoKeyServiceException> ExistsCngKey(string keyName)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogDebug($"Checking if CNG key '{keyName}' exists");

            return Result.FromFunc(() => CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider, CngKeyOpenOptions.MachineKey))
                .MapFailure(ex =>
                        new CryptoKeyServiceException($"Could not check if CNG key '{keyName}' exists", ex));
        }

        /// <inheritdoc/>
        public Result<RSACryptoServiceProvider, CryptoKeyServiceException> OpenCspKey(string keyName, KeyNumber keyNumber)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogDebug($"Opening CSP key '{keyName}' with KeyNumber {keyNumber}");
            try
            {
                // These provider settings match CreateCspKey and ExistsCspKey, so all three reach
                // the same machine-store container.
                var parameters = new CspParameters
                {
                    ProviderType = 24,
                    ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider",
                    KeyContainerName = keyName,
                    KeyNumber = (int)keyNumber,
                    Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                };
                // Because UseExistingKey is set, a missing container makes this constructor throw
                // instead of creating a new key.
                var ret = new RSACryptoServiceProvider(parameters);
                // A container that opens but is not accessible is disposed before the failure is
                // returned, so its handle is not leaked.
                if (!ret.CspKeyContainerInfo.Accessible)
                {
                    ret.Dispose();
                    return new CryptoKeyServiceException($"CSP key '{keyName}' with KeyNumber {keyNumber} exists but is not accessible.");
                }

                return ret;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                return new CryptoKeyServiceException($"Could not open CSP key '{keyName}' with KeyNumber {keyNumber}", ex);
            }
        }

        /// <inheritdoc/>
        public Result<RSACryptoServiceProvider, CryptoKeyServiceException> CreateCspKey(string keyName, int keyLengthInBits, KeyNumber keyNumber, FileSecurity? keyFileSecurityDescriptor, bool deleteKeyIfExists, bool exportable)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogDebug($"Creating CSP key '{keyName}' with size {keyLengthInBits} and KeyNumber {keyNumber}");

            try
            {
                // CSP parameters have no overwrite option like CNG's, so an existing container is
                // removed by hand first.
                if (deleteKeyIfExists)
                {
                    var existsResult = ExistsCspKey(keyName, keyNumber);
                    // If the existence check itself fails, no delete is attempted and creation
                    // goes ahead.
                    if (existsResult.IsOk && existsResult.Value)
                    {
                        Logger.LogDebug($"Deleting existing CSP key '{keyName}' with KeyNumber {keyNumber} before creation");
                        var deleteResult = DeleteCspKey(keyName, keyNumber);
                        if (!deleteResult.IsOk)
                        {
                            return deleteResult.Failure;
                        }
                    }
                }

                // Without UseExistingKey the container is created when missing.
                // UseNonExportableKey is added only when exportable is false.
                var parameters = new CspParameters
                {
                    ProviderType = 24,
                    ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider",
                    KeyContainerName = keyName,
                    KeyNumber = (int)keyNumber,
                    Flags = exportable ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseNonExportableKey,
                };
                // PersistKeyInCsp is always on, so the key container survives disposal.
                var ret = new RSACryptoServiceProvider(keyLengthInBits, parameters) { PersistKeyInCsp = true };

                // The descriptor is applied to the container's file on disk after the key exists,
                // because that file is only known once the provider is constructed.
                if (keyFileSecurityDescriptor is not null)
                {
                    var setDescriptorResult = TryApplyCspKeySecurity(ret, keyFileSecurityDescriptor, keyName);
                    if (!setDescriptorResult.IsOk)
                    {
                        // Only the provider is disposed here. With PersistKeyInCsp set to true,
                        // the container stays in the store even though a failure is returned.
                        ret.Dispose();
                        return setDescriptorResult.Failure;
                    }
                }

                Logger.LogDebug($"Created CSP key '{keyName}' with KeyNumber {keyNumber} and size {keyLengthInBits} bits");

                return ret;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                return new CryptoKeyServiceException($"Could not create CSP key '{keyName}' with KeyNumber {keyNumber}", ex);
            }
        }

        /// <inheritdoc/>
        public Result<Unit, CryptoKeyServiceException> DeleteCspKey(string keyName, KeyNumber keyNumber)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogInfo($"Deleting CSP key '{keyName}' with KeyNumber {keyNumber}");

            // As in DeleteCngKey, a missing container counts as deleted.
            var resultExists = ExistsCspKey(keyName, keyNumber);

            if (!resultExists.IsOk)
            {
                return resultExists.Failure;
            }

            if (!resultExists.Value)
            {
                return Result.Ok<CryptoKeyServiceException>();
            }

            var resultOpen = OpenCspKey(keyName, keyNumber);

            if (!resultOpen.IsOk)
            {
                return resultOpen.Failure;
            }
            try
            {
                // The using declaration disposes the provider after Clear, or when an exception
                // leaves the block.
                using var key = resultOpen.Value;

                // Setting PersistKeyInCsp to false and then clearing the provider removes the
                // container from the store instead of just releasing the handle.
                key.PersistKeyInCsp = false;
                key.Clear();

                return Result.Ok<CryptoKeyServiceException>();
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                return new CryptoKeyServiceException($"Could not delete CSP key '{keyName}' with KeyNumber {keyNumber}", ex);
            }
        }

        /// <inheritdoc/>
        public Result<bool, CryptoKeyServiceException> ExistsCspKey(string keyName, KeyNumber keyNumber)
        {
            Arguments.ThrowIfNullOrWhitespace(keyName, nameof(keyName));

            Logger.LogDebug($"Checking if CSP key '{keyName}' with KeyNumber {keyNumber} exists");

            // Try to open the key. Before dotnet core 3.x RSACryptoServiceProvider didn't set the 'Accessible' property of the underlying CspKeyContainerInfo.
            // So we can't call 'providerOfCertificate.CspKeyContainerInfo.Accessible' in all cases. Therefore, we must wrap the constructor in a try/catch block.

            try
            {
                // UseExistingKey keeps this check from creating a container as a side effect of
                // probing for it.
                var parameters = new CspParameters
                {
                    ProviderType = 24,
                    ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider",
                    KeyContainerName = keyName,
                    KeyNumber = (int)keyNumber,
                    Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                };
                // The provider is disposed on every path out of the try block, including the early
                // return of true.
                using var provider = new RSACryptoServiceProvider(parameters);
                // An existing but inaccessible container skips this return and falls through to
                // the final false.
                if (provider.CspKeyContainerInfo.Accessible)
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
                // Key not found, ignore.
                return false;
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                // Exceptions other than CryptographicException are logged and returned as a
                // failure rather than read as "absent".
                Logger.LogDebug($"Error checking CSP key '{keyName}' with KeyNumber {keyNumber}: {ex.Message}");
                return new CryptoKeyServiceException($"Error checking CSP key '{keyName}' with KeyNumber {keyNumber}: {ex.Message}", ex);
            }
            return false;
        }

        /// <summary>
        /// Finds the file that backs a machine-store CSP container and replaces its access control
        /// with a copy of the given descriptor. It returns a failure when the unique container name
        /// is empty, when the file is missing, or when setting the ACL throws.
        /// </summary>
        private static Result<Unit, CryptoKeyServiceException> TryApplyCspKeySecurity(RSACryptoServiceProvider provider, FileSecurity descriptor, string keyName)
        {
            try
            {
                // The unique container name is used as the file name inside the machine keys
                // folder.
                var uniqueKeyName = provider.CspKeyContainerInfo.UniqueKeyContainerName;
                if (string.IsNullOrWhiteSpace(uniqueKeyName))
                {
                    return new CryptoKeyServiceException(
                        "Could not apply security descriptor to CSP key '" + keyName + "': unique key container name is empty.");
                }
                // On a typical system this resolves to
                // C:\ProgramData\Microsoft\Crypto\RSA\MachineKeys, because CommonApplicationData
                // maps to C:\ProgramData.
                var keysPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Crypto", "RSA", "MachineKeys");
                var uniqueKeyPath = Path.Combine(keysPath, uniqueKeyName);
                var file = new FileInfo(uniqueKeyPath);

                // A missing file is reported as a failure instead of letting SetAccessControl
                // throw.
                if (!file.Exists)
                {
                    return new CryptoKeyServiceException(
                        $"Could not apply security descriptor to CSP key '{keyName}': key file '{uniqueKeyPath}' not found.");
                }

                // Make a copy of the descriptor because .NET does not allow to attach
                // a security descriptor to more than one object instance at the same time.
                var copiedDescriptor = new FileSecurity();
                // Round-tripping through the binary form gives a separate FileSecurity with the
                // same owner, group and access rules.
                copiedDescriptor.SetSecurityDescriptorBinaryForm(descriptor.GetSecurityDescriptorBinaryForm());

                // This replaces the file's security settings with those in the copy. On success
                // the caller keeps the provider open.
                file.SetAccessControl(copiedDescriptor);

                return Result.Ok<CryptoKeyServiceException>();
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                return new CryptoKeyServiceException($"Could not apply security descriptor to CSP key '{keyName}'", ex);
            }
        }
    }
}
