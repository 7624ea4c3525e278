/*
 * Checks the foundation types that the certificate code rests on: how StoreInfo is read from an
 * X509Store and ordered, item equality of ValueArray, HashCodeBuilder arithmetic, DelegateLogger
 * level filtering and its handling of exceptions, host name helpers, and the rule that
 * verification times must be UTC.
 */
using System.Security.Cryptography.X509Certificates;
using Ixdalin.Foundation.Core;
using Ixdalin.Foundation.Core.Collections.Generic;
using Ixdalin.Foundation.Core.Logging;
using Ixdalin.Foundation.Core.Net;
using Ixdalin.Foundation.Core.Security.Certificates;
using Xunit;

namespace Ixdalin.Tests;

public class FoundationTests
{
    [Fact]
    public void StoreInfoComesFromAStoreAndOrdersByLocationThenName()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        using var custom = new X509Store("Custom", StoreLocation.CurrentUser);
        using var authority = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);

        Assert.Equal(new StoreInfo(StoreLocation.CurrentUser, StoreName.My), StoreInfo.FromStore(store));
        // StoreName.CertificateAuthority gives the store the name "CA", and FromStore maps it
        // back. A store name with no StoreName value, like "Custom", throws
        // InvalidOperationException.
        Assert.Equal(new StoreInfo(StoreLocation.CurrentUser, StoreName.CertificateAuthority), StoreInfo.FromStore(authority));
        Assert.Throws<InvalidOperationException>(() => StoreInfo.FromStore(custom));
        // Ordering is by location first, CurrentUser before LocalMachine, and then by StoreName,
        // so My comes before Root.
        Assert.Equal(
            [new(StoreLocation.CurrentUser, StoreName.My), new(StoreLocation.CurrentUser, StoreName.Root), new StoreInfo(StoreLocation.LocalMachine, StoreName.My)],
            new[] { new StoreInfo(StoreLocation.LocalMachine, StoreName.My), new(StoreLocation.CurrentUser, StoreName.Root), new(StoreLocation.CurrentUser, StoreName.My) }.Order());
    }

    [Fact]
    public void ValueArraysAreEqualByTheirItems()
    {
        var array = new[] { 1, 2 }.ToValueArray();

        Assert.True(array == new[] { 1, 2 }.ToValueArray());
        Assert.Equal(array.GetHashCode(), new[] { 1, 2 }.ToValueArray().GetHashCode());
        Assert.True(array != new[] { 2, 1 }.ToValueArray());
        // Against a plain int[] the comparison is item by item. Boxed as object the same array is
        // not equal, and a null array equals only the empty ValueArray.
        Assert.True(array.Equals(new[] { 1, 2 }));
        Assert.False(array.Equals((object)new[] { 1, 2 }));
        Assert.False(array.Equals((int[]?)null));
        Assert.True(ValueArray<int>.Empty.Equals((int[]?)null));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void HashCodeBuilderNeedsAnOddMultiplier(int multiplier)
    {
        // Both 0 and 2 are even, and each is refused as a multiplier.
        Assert.Throws<ArgumentOutOfRangeException>(() => HashCodeBuilder.Create(0, multiplier));
    }

    [Fact]
    public void HashCodeBuilderCombinesWithItsMultiplier()
    {
        // Each hash is added after multiplying the running value by 3: (0*3+1)*3+2 = 5. In the
        // second case the null item adds nothing, which leaves 2.
        Assert.Equal(5, HashCodeBuilder.Create(0, 3).AddHashCodes(1, 2).GetHashCode());
        Assert.Equal(2, HashCodeBuilder.Create(0, 3).AddObjects(new object?[] { null, 2 }).GetHashCode());
    }

    [Theory]
    [InlineData(LogLevel.Debug, "DIWE")]
    [InlineData(LogLevel.Warning, "WE")]
    [InlineData(LogLevel.None, "")]
    [InlineData(null, "")]
    public void DelegateLoggerPassesEntriesFromItsLevelUp(LogLevel? level, string expected)
    {
        var written = "";
        var logger = new DelegateLogger(level, (_, _) => written += "D", (_, _) => written += "I", (_, _) => written += "W", (_, _) => written += "E");

        logger.LogDebug("d");
        logger.LogInfo("i");
        logger.LogWarning("w");
        logger.LogError(new InvalidOperationException("e"));

        Assert.Equal(expected, written);
    }

    [Fact]
    public void DelegateLoggerSwallowsHandlerExceptionsButCriticalOnes()
    {
        // A handler may be null. The IOException from the Info handler is swallowed, while the
        // OutOfMemoryException, one of the kinds IsCritical names, reaches the caller.
        var logger = new DelegateLogger(LogLevel.Debug, null, (_, _) => throw new IOException(), null, (_, _) => throw new OutOfMemoryException());

        logger.LogInfo("swallowed");
        Assert.Throws<OutOfMemoryException>(() => logger.LogError("propagates"));
    }

    [Theory]
    [InlineData("web01.corp.example", "web01")]
    [InlineData("web01", "web01")]
    [InlineData(".corp", ".corp")]
    public void ExtractComputerNameTakesThePartBeforeTheFirstDot(string hostName, string expected)
    {
        Assert.Equal(expected, HostAddressHelper.ExtractComputerName(hostName));
    }

    [Theory]
    [InlineData("web01", "corp.example", "web01.corp.example")]
    [InlineData("web01.CORP.example", "corp.example", "web01.CORP.example")]
    [InlineData("web01.corp.example.net", "corp.example", "web01.corp.example.net.corp.example")]
    public void GetFqdnAppendsTheDomainUnlessTheNameEndsWithIt(string hostName, string domainName, string expected)
    {
        Assert.Equal(expected, HostAddressHelper.GetFqdn(hostName, domainName));
    }

    [Fact]
    public void HostNamesMustNotBeBlank()
    {
        Assert.Throws<ArgumentException>(() => HostAddressHelper.ExtractComputerName(" "));
        Assert.Throws<ArgumentException>(() => HostAddressHelper.GetFqdn("web01", ""));
    }

    [Theory]
    [InlineData(DateTimeKind.Local)]
    [InlineData(DateTimeKind.Unspecified)]
    public void VerificationTimeMustBeUtc(DateTimeKind kind)
    {
        // Local and Unspecified times are both refused when they are set, so only a UTC time can
        // be stored.
        Assert.Throws<ArgumentException>(() => new CertificateVerificationOptions { VerificationTime = new DateTime(2030, 1, 1, 0, 0, 0, kind) });
    }
}
