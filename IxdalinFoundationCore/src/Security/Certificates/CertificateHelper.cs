using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core.Collections.Generic;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Net;
using System.Net;
using System.Net.Sockets;

namespace Ixdalin.Foundation.Core.Security.Certificates;

/// <summary>
/// Contains certificate related helper methods.
/// </summary>
public static class CertificateHelper
{
	/// <summary>
	/// A <see cref="IComparer{T}"/> for certificates that sorts certificates by NotBefore, NotAfter, SubjectName, IssuerName, Thumbprint.
	/// </summary>
	public static readonly IComparer<X509Certificate2> CertificateComparer = Comparer<X509Certificate2>.Create(CompareCertificates);

	/// <summary>
	/// Ordinal, case-insensitive ordering and equality keep SAN sorting, de-duplication and
	/// comparison consistent, so "Host" and "host" count as the same name.
	/// </summary>
	internal static readonly IComparer<string> SubjectAlternativeNamesComparer                = StringComparer.OrdinalIgnoreCase;
	internal static readonly IEqualityComparer<string> SubjectAlternativeNamesEqualityComparer = StringComparer.OrdinalIgnoreCase;
	/// <summary>
	/// This two-byte DER value is an empty SEQUENCE, the encoding of an ASN.1 value with no
	/// content.
	/// </summary>
	private static readonly IReadOnlyList<byte> AsnEncodedValueNotAvailable                    = new[] { (byte)0x30, (byte)0x00 };

	/// <summary>
	/// Extracts the <see cref="OidValues.CommonName">common name</see> from the specified <see cref="X500DistinguishedName">distinguished name</see>.
	/// </summary>
	/// <param name="distinguishedName">The distinguished name to extract the <see cref="OidValues.CommonName">common name</see> from.</param>
	/// <returns>The extracted common name if available; <see langword="null"/> otherwise.</returns>
	public static string? GetCommonName(this X500DistinguishedName distinguishedName)
	{
		_ = Arguments.ThrowIfNull(distinguishedName);

		var subject = distinguishedName.Decode(X500DistinguishedNameFlags.UseCommas);
		if (subject == null)
		{
			return null;
		}

		var cnParts = subject.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Where(part => part.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));

		return cnParts.Select(part => part.Substring("CN=".Length)).FirstOrDefault();
	}

	/// <summary>
	/// Gets the hash code of a distinguished name.
	/// </summary>
	/// <param name="distinguishedName">The distinguished name.</param>
	/// <returns>The hash code of the distinguished name or <c>0</c> if the distinguished name is <see langword="null"/>.</returns>
	public static int GetDistinguishedNameHashCode(X500DistinguishedName? distinguishedName)
	{
		return distinguishedName?.Name?.ToLowerInvariant().GetHashCode() ?? 0;
	}

	/// <summary>
	/// Gets the serial number of a certificate.
	/// </summary>
	/// <param name="certificate">The certificate.</param>
	/// <param name="removeTrailingZeroByte">
	/// Certain programming environments like e.g. .NET for some reason add a trailing zero byte to the serial number of a certificate.
	/// Set to <see langword="true"/> to remove the last entry of the serial number if that is a trailing zero byte.
	/// </param>
	/// <returns>The serial number of the specified certificate.</returns>
	public static byte[] GetSerialNumber(this X509Certificate2 certificate, bool removeTrailingZeroByte)
	{
		_ = Arguments.ThrowIfNull(certificate);

		var serialNumber = certificate.GetSerialNumber();

		// An empty serial number is returned as-is, never reversed, which keeps the indexing below
		// from running on an empty array.
		if (!removeTrailingZeroByte || serialNumber.Length == 0)
		{
			return serialNumber;
		}

		// For some reason .NET makes some certificates appear having a serial number with 33 bytes instead of 32 bytes.
		// The first 32 bytes are the actual serial number and the 33rd and last byte is a zero byte that should not be there.
		if (serialNumber[^1] == 0)
		{
			// Only one trailing zero byte is dropped, so a serial number ending in two zero bytes
			// keeps one of them; a 33-byte value becomes 32 bytes.
			serialNumber = serialNumber.Take(serialNumber.Length - 1).ToArray();
		}

		// The reversal happens only on this path, so with removeTrailingZeroByte set the result
		// comes back in the opposite byte order from the unmodified array returned above; callers
		// comparing serials must use the same flag on both sides.
		Array.Reverse(serialNumber);

		return serialNumber;
	}

	/// <summary>
	/// Gets the normalized subject alternative names of a certificate.
	/// </summary>
	/// <param name="certificate">The certificate to get the subject alternative names of.</param>
	/// <returns>The normalized subject alternative names of the specified certificate.</returns>
	public static string[] GetSubjectAlternativeNames(this X509Certificate2 certificate)
	{
		string[] ParseSansString(string sansString)
		{
			var sanParts = sansString.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(x => x[(x.IndexOfAny(['=', ':']) + 1)..].Trim());

			return sanParts.Select(NormalizeIpAddress).ToArray();
		}

		static string NormalizeIpAddress(string san)
		{
			// Normalizes IPv6 addresses with e.g. interface id like fe80::887f:32ff:fef8:7c4b%12 -> fe80::887f:32ff:fef8:7c4b
			return IPAddress.TryParse(san, out var ipAddress) ? ipAddress.ToString() : san;
		}

		_ = Arguments.ThrowIfNull(certificate);

		// The formatted text of the SAN extension depends on the platform's formatter: Windows
		// writes "DNS Name=host", other platforms "DNS:host". Each entry's value is what follows
		// its first '=' or ':', so an IPv6 address keeps its own colons.
		var sansString = GetSansAsnEncodedString(certificate);

		// A certificate without a SAN extension yields an empty array rather than null.
		return sansString == null ? [] : ToNormalizedSubjectAlternativeNames(ParseSansString(sansString));
	}

	/// <summary>
	/// Gets the hash code of a certificate thumbprint.
	/// </summary>
	/// <param name="thumbprint">The thumbprint.</param>
	/// <returns>The hash code of the thumbprint or <c>0</c> if the thumbprint is <see langword="null"/>.</returns>
	public static int GetThumbprintHashCode(string? thumbprint)
	{
		return thumbprint?.ToLowerInvariant().GetHashCode() ?? 0;
	}

	/// <summary>
	/// Compares two certificates and determines their ordering relative to each other.
	/// </summary>
	/// <param name="left">The left certificate to compare with <paramref name="right"/>.</param>
	/// <param name="right">The left certificate to compare with <paramref name="left"/>.</param>
	/// <returns>A value indicating the ordering of the specified certificates relative to each other.</returns>
	/// <remarks>
	/// The method compares the certificates according to the following rules:
	/// <list type="number">
	/// <item><description>Certificates with a newer NotBefore date are treated to be less than certificates with an older NotBefore date.</description></item>
	/// <item><description>Certificates with a newer NotAfter date are treated to be less than certificates with an older NotAfter date.</description></item>
	/// <item><description>The SubjectName is compared.</description></item>
	/// <item><description>The IssuerName is compared.</description></item>
	/// <item><description>The hexadecimal representation of the <paramref name="left"/>.Thumbprint is compared with the hexadecimal representation of the <paramref name="right"/>.Thumbprint.</description></item>
	/// </list>
	/// </remarks>
	public static int CompareCertificates(X509Certificate2? left, X509Certificate2? right)
	{
		// Reference equality also covers both being null; nulls sort after every certificate.
		if (left == right)
		{
			return 0;
		}

		if (left == null)
		{
			return 1;
		}

		if (right == null)
		{
			return -1;
		}

		var notBeforeComparison = left.NotBefore.CompareTo(right.NotBefore);
		if (notBeforeComparison != 0)
		{
			// The sign is inverted so that the newest certificate sorts first; for NotBefore
			// values of two days ago and one day ago, the one from one day ago comes first.
			return -notBeforeComparison;
		}

		var notAfterComparison = left.NotAfter.CompareTo(right.NotAfter);
		if (notAfterComparison != 0)
		{
			// Same inversion as for NotBefore: with equal start dates the certificate that expires
			// later sorts first.
			return -notAfterComparison;
		}

		var subjectNameComparison = CompareDistinguishedName(left.SubjectName, right.SubjectName);
		if (subjectNameComparison != 0)
		{
			return subjectNameComparison;
		}

		var issuerNameComparison = CompareDistinguishedName(left.IssuerName, right.IssuerName);
		if (issuerNameComparison != 0)
		{
			return issuerNameComparison;
		}

		var thumbprintComparison = CompareThumbprint(left.Thumbprint, right.Thumbprint);
		if (thumbprintComparison != 0)
		{
			return thumbprintComparison;
		}

		return 0;
	}

	/// <summary>
	/// Compares two <see cref="X500DistinguishedName">distinguished names</see>.
	/// </summary>
	/// <param name="left">The left distinguished name to compare with <paramref name="right"/>.</param>
	/// <param name="right">The right distinguished name to compare with <paramref name="left"/>.</param>
	/// <returns>A value indicating the ordering of the specified distinguished names relative to each other.</returns>
	public static int CompareDistinguishedName(X500DistinguishedName? left, X500DistinguishedName? right)
	{
		// Both names are rebuilt with trimmed components before comparing, so spacing around ','
		// and '=' does not change the result; the values are still compared case-insensitively.
		return CompareString(left?.WithNormalizedName().Name, right?.WithNormalizedName().Name, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Matches a distinguished name against a base template.
	/// </summary>
	/// <param name="subject">The distinguished name to match.</param>
	/// <param name="baseTemplate">The base template.</param>
	/// <returns><see langword="true"/> if the specified distinguished name <paramref name="subject"/> contains the specified base template <paramref name="baseTemplate"/>; otherwise, <see langword="false"/>.</returns>
	/// <remarks>
	/// <para>
	/// The base template must contain all entries that should be present in the specified distinguished name in the specified order.
	/// </para>
	/// <para>Attribute names are compared case-insensitively, attribute values case-sensitively.</para>
	/// </remarks>
	public static bool MatchDistinguishedName(X500DistinguishedName? subject, X500DistinguishedName? baseTemplate)
	{
		if (subject is null)
		{
			return false;
		}

		if (baseTemplate is null)
		{
			return false;
		}

		return IsDnMatchingBaseTemplate(subject, baseTemplate);
	}

	/// <summary>
	/// Compares two serial numbers.
	/// </summary>
	/// <param name="left">The left serial number to compare with <paramref name="right"/>.</param>
	/// <param name="right">The right serial number to compare with <paramref name="left"/>.</param>
	/// <returns>A value indicating the ordering of the serial numbers relative to each other.</returns>
	public static int CompareSerialNumber(IEnumerable<byte>? left, IEnumerable<byte>? right)
	{
		return CompareBytes(left, right);
	}

	/// <summary>
	/// Compares two certificate thumbprints.
	/// </summary>
	/// <param name="left">The left thumbprint to compare with <paramref name="right"/>.</param>
	/// <param name="right">The right thumbprint to compare with <paramref name="left"/>.</param>
	/// <returns>A value indicating the ordering of the specified thumbprints relative to each other.</returns>
	public static int CompareThumbprint(string? left, string? right)
	{
		return CompareString(left, right, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Determines whether a certificate has a specified issuer.
	/// </summary>
	/// <param name="certificate">The certificate to check.</param>
	/// <param name="issuerName">The issuer name.</param>
	/// <returns><see langword="true"/> if the certificate has the specified issuer; otherwise, <see langword="false"/>.</returns>
	public static bool HasIssuerName(this X509Certificate2 certificate, X500DistinguishedName? issuerName)
	{
		_ = Arguments.ThrowIfNull(certificate);

		return CompareDistinguishedName(certificate.IssuerName, issuerName) == 0;
	}

	/// <summary>
	/// Determines whether a certificate has a specified subject.
	/// </summary>
	/// <param name="certificate">The certificate to check.</param>
	/// <param name="subjectName">The subject name.</param>
	/// <returns><see langword="true"/> if the certificate has the specified subject; otherwise, <see langword="false"/>.</returns>
	public static bool HasSubjectName(this X509Certificate2 certificate, X500DistinguishedName? subjectName)
	{
		_ = Arguments.ThrowIfNull(certificate);
		_ = Arguments.ThrowIfNull(subjectName);

		return CompareDistinguishedName(certificate.SubjectName, subjectName) == 0;
	}

	/// <summary>
	/// Determines whether a certificate has the specified thumbprint.
	/// </summary>
	/// <param name="certificate">The certificate to check.</param>
	/// <param name="thumbprint">The thumbprint.</param>
	/// <returns><see langword="true"/> if the certificate has the specified thumbprint; otherwise, <see langword="false"/>.</returns>
	public static bool HasThumbprint(this X509Certificate2 certificate, string? thumbprint)
	{
		_ = Arguments.ThrowIfNull(certificate);

		return CompareThumbprint(certificate.Thumbprint, thumbprint) == 0;
	}

	/// <summary>
	/// Expands certificate results holding 0..N certificates into a sequence of certificate results holding exactly one certificate.
	/// </summary>
	/// <param name="results">The certificate set results.</param>
	/// <returns>The expanded certificate results.</returns>
	public static IEnumerable<(StoreInfo StoreInfo, Result<X509Certificate2, CertificateServiceException> Certificate)> FlattenFoundCertificates(this IEnumerable<KeyValuePair<StoreInfo, Result<X509Certificate2[], CertificateServiceException>>> results)
	{
		return Arguments.ThrowIfNull(results)
			.Select(entry => (entry.Key, entry.Value))
			.SelectMany(entry => entry.Value.Match(
				certs => certs.Select(cert => (entry.Key, Result.FromValue<X509Certificate2, CertificateServiceException>(cert))),
				ex => [(entry.Key, Result.FromFailure<X509Certificate2, CertificateServiceException>(ex))]));
	}

	/// <summary>
	/// Orders a sequence of certificate results using <see cref="CertificateComparer"/>.
	/// </summary>
	/// <param name="results">The certificate results to order.</param>
	/// <returns>The ordered sequence of certificate results.</returns>
	/// <remarks>Successful certificate results are ordered before non-successful certificate results.</remarks>
	public static IOrderedEnumerable<(StoreInfo StoreInfo, Result<X509Certificate2, CertificateServiceException> Certificate)> OrderCertificates(this IEnumerable<(StoreInfo StoreInfo, Result<X509Certificate2, CertificateServiceException> Certificate)> results)
	{
		// A failed result maps to a null certificate, and because the comparer puts null last,
		// failures end up after all successful results.
		return Arguments.ThrowIfNull(results).OrderBy(entry => entry.Certificate.OrElseDefaultRef(), CertificateComparer!);
	}

	/// <summary>
	/// Orders a sequence of certificates using <see cref="CertificateComparer"/>.
	/// </summary>
	/// <param name="certificates">The certificates to order.</param>
	/// <returns>The ordered sequence of certificates.</returns>
	public static IOrderedEnumerable<X509Certificate2> OrderCertificates(this IEnumerable<X509Certificate2> certificates)
	{
		return Arguments.ThrowIfNull(certificates).OrderBy(cert => cert, CertificateComparer!);
	}

	/// <summary>
	/// Finds all certificates in the specified store matching the certificate ID.
	/// </summary>
	/// <param name="store">The store to search for certificates in.</param>
	/// <param name="certificateId">The certificate ID.</param>
	/// <param name="predicate">
	/// An optional predicate used to filter certificates in the store.
	/// The filtering is done after the certificates have been filtered by using <paramref name="certificateId"/>.
	/// </param>
	/// <returns>The ordered certificate reference objects matching the specified certificate ID.</returns>
	/// <remarks>The specified store can already have been opened and it will not be closed.</remarks>
	public static IOrderedEnumerable<X509Certificate2> FindCertificates(this X509Store store, CertificateId certificateId, Func<X509Certificate2, bool>? predicate = null)
	{
		_ = Arguments.ThrowIfNull(store);

		// The ID filter always runs first and the caller's predicate only narrows its matches; it
		// can never widen them.
		predicate = predicate == null ? CertificatePredicates.MatchesCertificateId(certificateId) : CertificatePredicates.And(CertificatePredicates.MatchesCertificateId(certificateId), predicate);

		return store.Certificates.Cast<X509Certificate2>()
			.Where(predicate)
			.OrderCertificates();
	}

	/// <summary>
	/// Finds all certificates in the specified store matching the specified subject name and issuer name.
	/// </summary>
	/// <param name="store">The store to search for certificates in.</param>
	/// <param name="subjectName">The subject name of the certificates to find; <see langword="null"/> to ignore.</param>
	/// <param name="issuerName">The issuer name of the certificates to find; <see langword="null"/> to ignore.</param>
	/// <param name="predicate">
	/// An optional predicate used to filter certificates in the store.
	/// The filtering is done after the certificates have been filtered by using the specified subject and issuer common names.
	/// </param>
	/// <returns>The ordered certificate reference objects matching the specified subject name and issuer name.</returns>
	/// <remarks>The specified store can already have been opened and it will not be closed.</remarks>
	public static IOrderedEnumerable<X509Certificate2> FindCertificates(this X509Store store, X500DistinguishedName? subjectName, X500DistinguishedName? issuerName, Func<X509Certificate2, bool>? predicate = null)
	{
		_ = Arguments.ThrowIfNull(store);

		return FindCertificates(store, CertificateId.New(subjectName, issuerName), predicate);
	}

	/// <summary>
	/// Finds all certificates in the specified store matching the specified subject common name and issuer common name.
	/// </summary>
	/// <param name="store">The store to search for certificates in.</param>
	/// <param name="subjectCommonName">The subject common name of the certificates to find; <see langword="null"/> to ignore.</param>
	/// <param name="issuerCommonName">The issuer common name of the certificates to find; <see langword="null"/> to ignore.</param>
	/// <param name="predicate">
	/// An optional predicate used to filter certificates in the store.
	/// The filtering is done after the certificates have been filtered by using the specified subject and issuer common names.
	/// </param>
	/// <returns>The ordered certificate reference objects matching the specified issuer common name and subject common name.</returns>
	/// <remarks>The specified store can already have been opened and it will not be closed.</remarks>
	public static IOrderedEnumerable<X509Certificate2> FindCertificates(this X509Store store, string? subjectCommonName, string? issuerCommonName, Func<X509Certificate2, bool>? predicate = null)
	{
		_ = Arguments.ThrowIfNull(store);
		predicate ??= _ => true;

		var cert = store.Certificates;

		if (subjectCommonName != null)
		{
			// Both filters use FindBySubjectName and FindByIssuerName, which match substrings
			// rather than the exact common name, and validOnly is false, so expired or untrusted
			// certificates are also returned.
			cert = cert.Find(X509FindType.FindBySubjectName, subjectCommonName, false);
		}

		if (issuerCommonName != null)
		{
			cert = cert.Find(X509FindType.FindByIssuerName, issuerCommonName, false);
		}

		return cert.Cast<X509Certificate2>()
			.Where(predicate)
			.OrderCertificates();
	}

	/// <summary>
	/// Verifies the certificate.
	/// </summary>
	/// <param name="certificate">The certificate to verify.</param>
	/// <param name="options">The certificate verification options.</param>
	/// <param name="logger">The optionals logger.</param>
	/// <returns>
	/// An outbound <see cref="Result{TSuccess,TProblem}"/> with
	/// <list>
	/// <item><description><see cref="Result.Success{TValue,TError}"/> if the certificate was successfully verified</description></item>
	/// <item><description><see cref="Result.Failure{TValue,TError}"/> if the certificate verification failed</description></item>
	/// </list>
	/// .
	/// </returns>
	public static Result<(bool Success, IReadOnlyList<string> Problems, IReadOnlyList<X509ChainStatus> ChainStatus), CertificateServiceException> VerifyCertificate(this X509Certificate2 certificate, CertificateVerificationOptions options, DelegateLogger? logger = null)
	{
		_ = Arguments.ThrowIfNull(certificate);
		// Empty options would request no check at all, which would always report success, so they
		// are rejected up front.
		_ = Arguments.ThrowIf(options, opts => opts == CertificateVerificationOptions.Empty, nameof(options), "Value cannot be empty");

		var log = logger ?? DelegateLogger.None;

		log.LogDebug($"Verifying certificate '{certificate.ToLogString()}': {options}");

		try
		{
			var problems                        = new List<string>();
			IReadOnlyList<X509ChainStatus> status = [];

			// The chain is only built when a verification time or a policy callback is given;
			// without either, only the SAN checks run.
			if (options.VerificationTime != null || options.ConfigureChainPolicy != null)
			{
				log.LogDebug($"Verifying certificate chain for certificate '{certificate.ToLogString()}'");
				var (success, issues, chainStatus) = VerifyCertificateChain(options.VerificationTime, options.ConfigureChainPolicy);
				if (!success)
				{
					problems.AddRange(issues);
					status = chainStatus;
					log.LogWarning($"Certificate chain verification failed: {string.Join(", ", issues)}");
				}
			}

			if (options.VerifySubjectAlternativeNames)
			{
				if (options.ExpectedSubjectAlternativeNames != null)
				{
					log.LogDebug($"Verifying expected SANs for certificate '{certificate.ToLogString()}'");
					var (success, issues) = VerifyExpectedSubjectAlternativeNames(options.ExpectedSubjectAlternativeNames);
					if (!success)
					{
						problems.AddRange(issues);
						log.LogWarning($"Verification of expected SANs failed: {string.Join(", ", issues)}");
					}
				}

				if (options.ContainsSubjectAlternativeNames != null)
				{
					log.LogDebug($"Verifying mandatory SANs for certificate '{certificate.ToLogString()}'");
					var (success, issues) = VerifyMandatorySubjectAlternativeNames(options.ContainsSubjectAlternativeNames);
					if (!success)
					{
						problems.AddRange(issues);
						log.LogWarning($"Verification of mandatory SANs failed: {string.Join(", ", issues)}");
					}
				}
			}

			// Success requires both no textual problems and no failing chain status, so a chain
			// failure counts even if it produced no message.
			return (problems.Count + status.Count == 0, problems, status);
		}
		catch (Exception ex) when (!ex.IsCritical())
		{
			return new CertificateServiceException($"Could not verify certificate '{certificate.ToLogString()}' with expected with options '{options}'", ex);
		}

		(bool Success, IReadOnlyList<string> Problems, IReadOnlyList<X509ChainStatus> ChainState) VerifyCertificateChain(DateTime? verificationTime, Action<X509ChainPolicy>? configure)
		{
			using var chain = new X509Chain();
			// Revocation is off by default; the configure callback runs afterwards and can turn it
			// on or change any of these settings.
			chain.ChainPolicy.RevocationMode     = X509RevocationMode.NoCheck;
			chain.ChainPolicy.RevocationFlag     = X509RevocationFlag.EntireChain;
			chain.ChainPolicy.VerificationFlags  = X509VerificationFlags.NoFlag;
			configure?.Invoke(chain.ChainPolicy);
			// The verification time is set after the callback so the given time, or the current
			// UTC time, always wins over anything the callback set.
			chain.ChainPolicy.VerificationTime = verificationTime ?? DateTime.UtcNow;
			var status = chain.Build(certificate);

			// Only entries that are not NoError are kept, so an empty array means the chain had no
			// reported issues.
			var chainStatus = chain.ChainStatus.Where(status => status.Status != X509ChainStatusFlags.NoError).ToArray();
			var problems    = chainStatus.Select(status => $"{status.StatusInformation.Trim()} ({status.Status})").ToArray();

			return (status, problems, chainStatus);
		}

		(bool Success, IReadOnlyList<string> Problems) VerifyExpectedSubjectAlternativeNames(IReadOnlyList<string> expectedSubjectAlternativeNames)
		{
			var actualSubjectAlternativeNames = GetSubjectAlternativeNames(certificate);
			// The actual SANs come back sorted and de-duplicated, so this exact sequence match
			// only succeeds if the expected list is in that same normalized order.
			if (actualSubjectAlternativeNames.SequenceEqual(expectedSubjectAlternativeNames, SubjectAlternativeNamesEqualityComparer))
			{
				return (true, []);
			}

			var problems = new List<string>();

			// When only the order or duplicates differ, both difference sets are empty and the
			// result is a failure with no problem text.
			var missingSubjectAlternativeNames = expectedSubjectAlternativeNames.Except(actualSubjectAlternativeNames, SubjectAlternativeNamesEqualityComparer).ToArray();
			if (missingSubjectAlternativeNames.Length != 0)
			{
				problems.Add("The certificate does not contain the expected subject alternative names: " + string.Join(", ", missingSubjectAlternativeNames));
			}

			var superfluousSubjectAlternativeNames = actualSubjectAlternativeNames.Except(expectedSubjectAlternativeNames, SubjectAlternativeNamesEqualityComparer).ToArray();
			if (superfluousSubjectAlternativeNames.Length != 0)
			{
				problems.Add("The certificate contains superfluous subject alternative names: " + string.Join(", ", superfluousSubjectAlternativeNames));
			}

			return (false, problems.ToArray());
		}

		(bool Success, string[] Problems) VerifyMandatorySubjectAlternativeNames(IReadOnlyList<string> mandatorySubjectAlternativeNames)
		{
			var actualSubjectAlternativeNames = GetSubjectAlternativeNames(certificate);

			// Unlike the expected-SAN check, extra names on the certificate are allowed here; only
			// missing ones fail.
			var missingSubjectAlternativeNames = mandatorySubjectAlternativeNames.Except(actualSubjectAlternativeNames, SubjectAlternativeNamesEqualityComparer).ToArray();
			if (missingSubjectAlternativeNames.Length != 0)
			{
				var problem = "The certificate does not contain the expected subject alternative names: " + string.Join(", ", missingSubjectAlternativeNames);
				return (false, [problem]);
			}

			return (true, []);
		}
	}

	/// <summary>
	/// Computes the complete set of normalized subject alternative names (SANs) for the current local machine, by combining the provided
	/// additional SANs with information about the host machine, including its computer name, domain name, and IP addresses.
	/// </summary>
	/// <param name="additionalSans">
	/// A list of additional subject alternative names to include in the certificate, in addition to the default SANs representing the host machine's names and IP addresses.
	/// </param>
	/// <param name="logger">An optional logger instance used to record warnings, errors, or debug information during the SAN generation process.</param>
	/// <returns>
	/// An array of normalized subject alternative names, including the host's computer name, domain name, IP addresses, and any additional specified  SANs.
	/// </returns>
	/// <remarks>
	/// The SANs returned by this method are optimized for use cases where the service host's SANs are needed for certificate validation or similar  scenarios where
	/// the service host's identity information is required.
	/// </remarks>
	public static string[] GetSubjectAlternativeNames(IEnumerable<string> additionalSans, DelegateLogger? logger = null)
	{
		IEnumerable<string> GetAllHostNames(DelegateLogger log)
		{
			var allHostNames = GetHostName(log);

			// If the host name cannot be found, no domain-based names are added either, since the
			// FQDNs are built from the computer name.
			if (allHostNames == null)
			{
				return [];
			}

			var computerName = HostAddressHelper.ExtractComputerName(allHostNames);
			var fqdns        = GetFqdns(computerName, log);

			// For a computer name "srv" and domain "corp.local", the result would contain the
			// FQDNs, the full host name and "srv"; duplicates are removed later by normalization.
			return fqdns.Append(allHostNames).Append(computerName);
		}

		IEnumerable<string> GetAllHostIpAddresses(DelegateLogger log)
		{
			try
			{
				// The Select runs lazily, so an exception thrown while enumerating the addresses
				// later is not caught by this try block.
				return Configuration.GetAllHostIpAddressesImpl(log).Select(ToStringWithoutScopeId);
			}
			catch (Exception ex)
			{
				log.LogWarning("Could not determine all the IP addresses of the local computer: " + ex.Message);
				return [];
			}
		}

		IEnumerable<string> GetFqdns(string computerName, DelegateLogger log)
		{
			try
			{
				// As with the IP addresses, the projection is deferred, so only errors raised when
				// getting the sequence are caught here.
				return Configuration.GetAllHostDomainNamesImpl(log).Select(domainName => HostAddressHelper.GetFqdn(computerName, domainName));
			}
			catch (Exception ex)
			{
				log.LogWarning(ex);
				return [];
			}
		}

		string ToStringWithoutScopeId(IPAddress ipAddress)
		{
			// IPv6 addresses have scoping information which has the form [%<zone_id>]. For certificates the scoping is not relevant and needs to be removed.
			// Clients will verify certificates with the effective scoping so that it fits with the local effective scoping.
			var ipAddressString = ipAddress.ToString();

			// Scoping information only applies to IPv6 addresses
			if (ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
			{
				return ipAddressString;
			}

			// Scoping information starts with the percent-sign and is optional
			var scopeIdStart = ipAddressString.IndexOf('%');
			// A '%' at index 0 cannot mark a scope suffix, so the string is only cut when the sign
			// comes after the address.
			if (scopeIdStart <= 0)
			{
				return ipAddressString;
			}

			// Effectively removes the "%<zone_id>" suffix
			return ipAddressString.Substring(0, scopeIdStart);
		}

		var log = logger ?? DelegateLogger.None;

		// Caller-supplied SANs come first, but the final order is set by the sort in
		// normalization.
		return ToNormalizedSubjectAlternativeNames(Arguments.ThrowIfNullOrContainsNull(additionalSans)
			.Concat(GetAllHostNames(log))
			.Concat(GetAllHostIpAddresses(log)));
	}

	/// <summary>
	/// Converts a certificate to a string containing potentially helpful information.
	/// </summary>
	/// <param name="certificate">The certificate to convert to a string.</param>
	/// <returns>The string representation of the certificate.</returns>
	public static string ToLogString(this X509Certificate2 certificate)
	{
		// Guards direct calls that pass null despite the non-nullable parameter, so log messages
		// built from a missing certificate do not throw.
		if (certificate == null)
		{
			return null;
		}

		var certificateId = CertificateId.FromCertificate(certificate);
		var notBefore     = certificate.NotBefore.ToUniversalTime().ToString("u");
		var notAfter      = certificate.NotAfter.ToUniversalTime().ToString("u");

		var subjectAlternativeNames = GetSubjectAlternativeNames(certificate).ToValueArray();

		return $"(Id: {certificateId}, NotBefore: \"{notBefore}\", NotAfter: \"{notAfter}\", SANs: {subjectAlternativeNames})";
	}

	internal static string? GetSansAsnEncodedString(X509Certificate2 certificate)
	{
		return certificate.Extensions.Cast<X509Extension>()
			.Where(n => n.Oid?.Value == "2.5.29.17")
			.Select(n => n.Format(false))
			.FirstOrDefault();
	}

	/// <summary>
	/// Creates a normalized array of subject alternative names (SANs) from a collection of potentially non-normalized SANs.
	/// </summary>
	/// <param name="subjectAlternativeNames">The collection of potentially non-normalized subject alternative names.</param>
	/// <returns>The normalized subject alternative names.</returns>
	public static string[] ToNormalizedSubjectAlternativeNames(IEnumerable<string> subjectAlternativeNames)
	{
		return Arguments.ThrowIfNullOrContainsNull(subjectAlternativeNames)
			.Where(san => !string.IsNullOrWhiteSpace(san))
			.Distinct(SubjectAlternativeNamesEqualityComparer)
			.OrderBy(san => san, SubjectAlternativeNamesComparer)
			.ToArray();
	}

	/// <summary>
	/// Creates a distinguished name with normalized name parts.
	/// </summary>
	/// <param name="distinguishedName">The distinguished name.</param>
	/// <returns>The distinguished name with normalized name parts.</returns>
	public static X500DistinguishedName WithNormalizedName(this X500DistinguishedName? distinguishedName)
	{
		string NormalizedDistinguishedNameComponent(string distinguishedNameComponent)
		{
			// Splitting on '=' with IncludeSeparators and joining back removes spaces around the
			// '=', so "CN = x" becomes "CN=x".
			var distinguishedNameComponentParts = distinguishedNameComponent.Split(['='], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries | StringSplitOptions.IncludeSeparators);
			return string.Join("", distinguishedNameComponentParts);
		}

		_   = Arguments.ThrowIfNull(distinguishedName);
		var separator = ", ";
		// Splitting on ',' does not honor escaped or quoted commas inside a value, and the rebuilt
		// name is parsed again by the X500DistinguishedName constructor.
		return new X500DistinguishedName(string.Join(separator, distinguishedName.Name.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(NormalizedDistinguishedNameComponent)));
	}

	private static int CompareBytes(IEnumerable<byte>? left, IEnumerable<byte>? right)
	{
		if (left == null && right == null)
		{
			return 0;
		}

		if (left == null)
		{
			return 1;
		}

		if (right == null)
		{
			return -1;
		}

		using var leftEnumerator  = left.GetEnumerator();
		using var rightEnumerator = right.GetEnumerator();

		while (leftEnumerator.MoveNext())
		{
			// A longer left sequence sorts after a shorter one with the same prefix, e.g. {1,2,3}
			// comes after {1,2}.
			if (!rightEnumerator.MoveNext())
			{
				return 1;
			}

			// Bytes compare as unsigned values, so 0xFF sorts after 0x01.
			var cmp = leftEnumerator.Current.CompareTo(rightEnumerator.Current);
			if (cmp != 0)
			{
				return cmp;
			}
		}

		return rightEnumerator.MoveNext() ? -1 : 0;
	}

	private static int CompareString(string? left, string? right, StringComparison comparison)
	{
		if (left == right)
		{
			return 0;
		}

		if (left == null)
		{
			// Nulls sort last, matching the certificate comparer.
			return 1;
		}

		if (right == null)
		{
			return -1;
		}

		return string.Compare(left, right, comparison);
	}

	private static bool IsDnMatchingBaseTemplate(X500DistinguishedName subject, X500DistinguishedName baseTemplate)
	{
		// Helper to parse a DN into a dictionary of attribute → list of values
		Dictionary<string, List<string>> ParseDnMultivalued(string dn)
		{
			var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
			// Splitting only on ',' means a value containing an escaped comma is split into
			// separate parts.
			foreach (var part in dn.Split(','))
			{
				// Splitting at most twice keeps any further '=' inside the value.
				var kv = part.Trim().Split(['='], 2);
				if (kv.Length != 2)
				{
					continue;
				}

				// Keys are upper-cased here, which together with the case-insensitive dictionary
				// makes attribute names match regardless of case.
				var key = kv[0].Trim().ToUpperInvariant();
				var val = kv[1].Trim();

				if (!dict.TryGetValue(key, out var list))
				{
					dict[key] = list = [];
				}

				list.Add(val);
			}

			return dict;
		}

		var subjectDict  = ParseDnMultivalued(subject.Name);
		var templateDict = ParseDnMultivalued(baseTemplate.Name);

		// Compare all entries in baseTemplate against the certificate’s DN
		foreach (var kvp in templateDict)
		{
			var attr    = kvp.Key;
			var tmplVals = kvp.Value;

			if (!subjectDict.TryGetValue(attr, out var subjVals))
			{
				return false;
			}

			// The subject may hold more values for an attribute than the template, but never
			// fewer.
			if (subjVals.Count < tmplVals.Count)
			{
				return false;
			}

			// ordered comparison: first entry must match, second must match, etc.
			for (var i = 0; i < tmplVals.Count; i++)
			{
				// Values are matched by position within each attribute and case-sensitively; for a
				// template "OU=A" and a subject "OU=A, OU=B", only the first OU has to match.
				if (!string.Equals(tmplVals[i], subjVals[i], StringComparison.Ordinal))
				{
					return false;
				}
			}
		}

		return true;
	}

	internal static string? GetHostName(DelegateLogger logger)
	{
		try
		{
			return Configuration.GetHostNameImpl(logger);
		}
		catch (Exception ex)
		{
			// Failure to get the host name is logged as an error but returns null, so callers
			// simply produce no host names.
			logger.LogError("Could not determine the host name of the local computer: " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Internals exposed to enable functionality mocking for simplified testing.
	/// </summary>
	internal static class Configuration
	{
		/// <summary>
		/// These delegates are kept in fields with getters only so that tests can swap them, for
		/// example by reflection, without touching the helper methods.
		/// </summary>
		private static Func<DelegateLogger, IEnumerable<IPAddress>> getAllHostIpAddressesImpl = HostAddressHelper.GetAllHostIpAddresses;
		private static Func<DelegateLogger, IEnumerable<string>> getAllHostDomainNames = HostAddressHelper.GetAllHostDomainNames;
		private static Func<DelegateLogger, string> getHostName = HostAddressHelper.GetHostName;

		/// <summary>
		/// Returns the implementation used to get all host IP addresses.
		/// </summary>
		internal static Func<DelegateLogger, IEnumerable<IPAddress>> GetAllHostIpAddressesImpl
		{
			get => getAllHostIpAddressesImpl;
		}

		internal static Func<DelegateLogger, IEnumerable<string>> GetAllHostDomainNamesImpl
		{
			get => getAllHostDomainNames;
		}

		internal static Func<DelegateLogger, string> GetHostNameImpl
		{
			get => getHostName;
		}
	}
}
