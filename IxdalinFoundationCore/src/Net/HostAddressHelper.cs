/*
 * Gathers the local machine's identity: domain names from adapter DNS suffixes and the Active
 * Directory domain, IP addresses, and the host name. It logs a warning and falls back instead of
 * failing where it can. Two pure string helpers cut a host name to its first label or append a
 * domain to form an FQDN.
 */
using System.Net;
using System.Net.Sockets;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32;

using System.Net.NetworkInformation;

using Ixdalin.Foundation.Core.Logging;

namespace Ixdalin.Foundation.Core.Net;

internal static class HostAddressHelper
{
    public static IEnumerable<string> GetAllHostDomainNames(DelegateLogger logger)
    {
        var domainNames = GetDomainNamesFromAllNetworkInterfaces(logger);

        // The Active Directory domain, when the computer is joined, is appended after the adapter
        // suffixes, and duplicates are not removed.
        var domainName = TryGetAdDomainName();
        if (domainName is not null)
        {
            domainNames = domainNames.Append(domainName);
        }

        return domainNames;

        static IEnumerable<string> GetDomainNamesFromAllNetworkInterfaces(DelegateLogger logger)
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Select(adapter => adapter.GetIPProperties().DnsSuffix)
                    .Where(domainName => !string.IsNullOrWhiteSpace(domainName));
            }
            catch (NetworkInformationException ex)
            {
                logger.LogWarning(ex);
                // An empty sequence lets the caller still receive the Active Directory domain.
                return [];
            }
        }
    }

    public static IEnumerable<IPAddress> GetAllHostIpAddresses(DelegateLogger logger)
    {
        // Just to be sure, add the loopback addresses anyway.
        IEnumerable<IPAddress> ipAddresses =
        [
            IPAddress.Loopback, IPAddress.IPv6Loopback
        ];

        try
        {
            // An empty host string makes the DNS lookup resolve the local computer. Only IPv4 and
            // IPv6 results are kept, and on failure the two loopback addresses are still returned.
            var ipAddressesFromDnsQuery = Dns.GetHostAddresses(string.Empty)
                .Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6);

            ipAddresses = ipAddresses.Concat(ipAddressesFromDnsQuery);
        }
        catch (Exception ex)
        {
            logger.LogWarning($"""
                Could not determine all the IP addresses of the local computer: {ex.Message}
                """);
        }

        return ipAddresses;
    }

    public static string GetHostName(DelegateLogger logger)
    {
        try
        {
            // The registry value is tried first, and a failed read is only logged so that
            // Dns.GetHostName can still supply the name.
            if (TryGetHostName() is { } hostName && !string.IsNullOrWhiteSpace(hostName))
            {
                return hostName;
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning($"""
                Could not read the host name from the registry: {ex.Message}
                """);
        }

        if (Dns.GetHostName() is { } dnsHostName && !string.IsNullOrWhiteSpace(dnsHostName))
        {
            return dnsHostName;
        }

        // This is reached only when both sources yield null or whitespace.
        throw new InvalidOperationException("Could not determine the host name of the local computer");
    }

    public static string ExtractComputerName(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("Host name must not be null or whitespace", nameof(hostName));
        }

        var index = hostName.IndexOf('.');
        // An index of 0 or less covers both a name without a dot and a leading dot, so
        // "srv01.corp.local" gives "srv01" while ".corp" is returned unchanged.
        if (index <= 0)
        {
            return hostName;
        }

        return hostName[..index];
    }

    public static string GetFqdn(string hostName, string domainName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new ArgumentException("Host name must not be null or whitespace", nameof(hostName));
        }
            
        if (string.IsNullOrWhiteSpace(domainName))
        {
            throw new ArgumentException("Domain name must not be null or whitespace", nameof(domainName));
        }

        // The leading dot keeps "xcorp.local" from matching "corp.local". ("srv01", "corp.local")
        // gives "srv01.corp.local", and "SRV01.Corp.Local" is returned as is because the
        // comparison ignores case.
        domainName = "." + domainName;

        if (!hostName.EndsWith(domainName, StringComparison.OrdinalIgnoreCase))
        {
            return hostName + domainName;
        }

        return hostName;
    }

    internal static string? TryGetAdDomainName()
    {
        try
        {
            // Only a not-joined or not-found domain maps to null, and other exceptions reach the
            // caller.
            using var domain = Domain.GetComputerDomain();

            return string.IsNullOrWhiteSpace(domain.Name)
                ? null
                : domain.Name;
        }
        catch (ActiveDirectoryObjectNotFoundException)
        {
            return null;
        }
    }

    internal static string? TryGetHostName()
    {
        // This reads the 64-bit registry view, and GetHostName catches anything thrown here.
        return RegistryHelper.GetSubKeyValue<string>(
                RegistryHive.LocalMachine,
                RegistryView.Registry64,
                @"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName",
                "ComputerName")
            .OrElseThrow<string, RegistryAccessException>();
    }
}
