using System;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Used by CryptoKeyService to indicate these exceptions are rethrow-able.
/// </summary>
public class CryptoKeyServiceException : Exception
{
    public CryptoKeyServiceException(String c) : base(c) { }
    /// <summary>
    /// Keeps the underlying failure as InnerException alongside the message.
    /// </summary>
    public CryptoKeyServiceException(String c, Exception n) : base(c, n) { }
}
