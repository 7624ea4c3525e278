using System.Security.Cryptography;

namespace Ixdalin.Foundation.Core.Security.Certificates;

public static class Constants
{
    /// <summary>
    /// 2190 days is 6 × 365, about six years, ignoring leap days.
    /// </summary>
    public static readonly TimeSpan CertificateValidityDurationMaximum = TimeSpan.FromDays(2190);

    public static class RootCertificate
    {
        /// <summary>
        ///     Minimum date that the root certificate can be valid from, i.e the root certificate 'passive' time.
        /// </summary>
        public static readonly DateTimeOffset NotValidBeforeMinimum = DateTimeOffset.UtcNow.AddDays(-1);

        /// <summary>
        ///     Minimum hash algorithm used to create the subject public key.
        /// </summary>
        public static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA512;

        /// <summary>
        ///     Minimum signature padding mode used to create the subject public key.
        /// </summary>
        public static readonly RSASignaturePadding SignaturePadding = RSASignaturePadding.Pkcs1;
    }

    public static class ServerCertificate
    {
        /// <summary>
        ///     Server authentication extended key usage, required for usage during SslStream.AuthenticateAsServerAsync
        /// </summary>
        public static readonly OidCollection Oids = new()
        {
            new Oid("1.3.6.1.5.5.7.3.1")
        };

        /// <summary>
        ///     Minimum hash algorithm used to create the subject public key.
        /// </summary>
        public static readonly HashAlgorithmName HashAlgorithm = HashAlgorithmName.SHA512;

        /// <summary>
        ///     Minimum signature padding mode used to create the subject public key.
        /// </summary>
        public static readonly RSASignaturePadding SignaturePadding = RSASignaturePadding.Pkcs1;
    }
}
