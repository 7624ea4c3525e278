using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Logging;

namespace Ixdalin.Foundation.Core.Security.Certificates
{
    /// <summary>
    /// Each factory checks its arguments once, when the filter is built, and returns a lambda that
    /// does the per-certificate work.
    /// </summary>
    public static class CertificatePredicates
    {
        public static Func<X509Certificate2, bool> And(params Func<X509Certificate2, bool>[] predicates)
        {
            Arguments.ThrowIfNullOrContainsNull(predicates, nameof(predicates));
            // Array.TrueForAll stops at the first predicate that returns false, and with an empty
            // predicates array the filter accepts every certificate.
            return cert => Array.TrueForAll(predicates, predicate => predicate(cert));
        }
        public static Func<X509Certificate2, bool> Not(Func<X509Certificate2, bool> predicate)
        {
            Arguments.ThrowIfNull(predicate, nameof(predicate));
            return cert => !predicate(cert);
        }
        public static Func<X509Certificate2, bool> HasThumbprint(string thumbprint)
        {
            Arguments.ThrowIfNullOrWhitespace(thumbprint, nameof(thumbprint));
            return cert => CertificateHelper.HasThumbprint(cert, thumbprint);
        }
        public static Func<X509Certificate2, bool> IsObsolete(X509Certificate2 certificateToKeep)
        {
            Arguments.ThrowIfNull(certificateToKeep, nameof(certificateToKeep));

            // Identity of the certificate to keep; clearing serial number and thumbprint in the
            // copy makes the match ignore them, so renewed copies with the same remaining identity
            // still match.
            var certificateIdentification = CertificateId.FromCertificate(certificateToKeep) with
            {
                SerialNumber = null,
                Thumbprint = null
            };

            // The filter accepts other certificates whose remaining CertificateId fields equal
            // those of certificateToKeep, but rejects certificateToKeep itself by its thumbprint;
            // for example, an earlier renewal with a different thumbprint matches, while the kept
            // certificate never does.
            return And(
                MatchesCertificateId(certificateIdentification),
                Not(HasThumbprint(certificateToKeep.Thumbprint))
            );
        }

        /// <summary>
        /// Neither options nor logger is checked here; both are passed to VerifyCertificate on
        /// every call of the returned filter.
        /// </summary>
        public static Func<X509Certificate2, bool> IsValid(CertificateVerificationOptions options, DelegateLogger? logger = default)
        {
            return cert =>
            {
                // Only an Ok verification result is used, and only its isValid flag decides;
                // warnings and chain status are discarded.
                if (CertificateHelper.VerifyCertificate(cert, options, logger).TryGetOk(out (bool isValid, IReadOnlyList<string> warnings, IReadOnlyList<X509ChainStatus> chainStatus) result))
                {
                    return result.isValid;
                }
                else
                {
                    // A non-Ok verification result is treated as invalid, so the filter returns
                    // false instead of reporting the failure.
                    return false;
                }
            };
        }

        public static Func<X509Certificate2, bool> HasSubjectName(X500DistinguishedName subjectName)
        {
            Arguments.ThrowIfNull(subjectName, nameof(subjectName));
            return cert => CertificateHelper.HasSubjectName(cert, subjectName);
        }

        public static Func<X509Certificate2, bool> HasIssuerName(X500DistinguishedName issuerName)
        {
            Arguments.ThrowIfNull(issuerName, nameof(issuerName));
            return cert => CertificateHelper.HasIssuerName(cert, issuerName);
        }
        public static Func<X509Certificate2, bool> MatchesCertificateId(CertificateId certificateId)
        {
            // Returns the MatchesCertificate method of the given certificateId directly as the
            // filter, with no argument check, unlike the other factories.
            return certificateId.MatchesCertificate;
        }
    }
}
