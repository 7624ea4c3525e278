using System;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Used by CryptoKeyService to indicate these exceptions are rethrow-able.
/// </summary>
public class CryptoKeyServiceException : Exception
{
    public CryptoKeyServiceException(String message) : base(message) { }
    /// <summary>
    /// Keeps the underlying failure as InnerException alongside the message.
    /// </summary>
    public CryptoKeyServiceException(String message, Exception innerException) : base(message, innerException) { }
}
