/*
 * Checks the library's Split extension, which splits on separator characters according to flags
 * for quoting, escapes, trimming, empty entries and separator output.
 */
using Ixdalin.Foundation.Core;
using Xunit;
using SplitOptions = Ixdalin.Foundation.Core.StringSplitOptions;

namespace Ixdalin.Tests;

public class StringSplitTests
{
    private const SplitOptions Escapes = SplitOptions.InterpretEscapeSequences;
    /// <summary>
    /// Converted adds conversion to escape interpretation: with Escapes alone the backslash stays
    /// in the piece, and with Converted it is dropped.
    /// </summary>
    private const SplitOptions Converted = SplitOptions.InterpretEscapeSequences | SplitOptions.InterpretAndConvertEscapeSequences;

    [Fact]
    public void SplitsAtSeparatorsOutsideQuotesAndConvertsEscapes()
    {
        // The quotes keep "two three" together, and the backslash-space is converted to a plain
        // space, so "four five" stays one piece.
        var pieces = "one \"two three\" four\\ five".Split([' '], SplitOptions.InterpretQuotes | Converted | SplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, pieces.Count());
        Assert.Equal(["one", "two three", "four five"], pieces);
    }

    /// <summary>
    /// An unclosed quote still yields "b,c". A quote in mid-word starts a new piece. A backslash
    /// does not protect a comma.
    /// </summary>
    [Theory]
    [InlineData("a,\"b,c\",d", SplitOptions.InterpretQuotes, new[] { "a", "b,c", "d" })]
    [InlineData("a,\"b,c", SplitOptions.InterpretQuotes, new[] { "a", "b,c" })]
    [InlineData("ab\"cd\"", SplitOptions.InterpretQuotes, new[] { "ab", "cd" })]
    [InlineData("a,\"b,c\",d", SplitOptions.TrimEntries, new[] { "a", "\"b", "c\"", "d" })]
    [InlineData("\"x\\\"y\"", SplitOptions.InterpretQuotes | Escapes, new[] { "x\\\"y" })]
    [InlineData("\"x\\\"y\"", SplitOptions.InterpretQuotes | Converted, new[] { "x\"y" })]
    [InlineData("a\\,b", Escapes, new[] { "a\\", "b" })]
    [InlineData("a,b", SplitOptions.IncludeSeparators, new[] { "a", ",", "b" })]
    [InlineData(",a", SplitOptions.IncludeSeparators, new[] { "", ",", "a" })]
    [InlineData("a,,b,", SplitOptions.TrimEntries, new[] { "a", "", "b", "" })]
    [InlineData("a,,b,", SplitOptions.RemoveEmptyEntries, new[] { "a", "b" })]
    [InlineData("", SplitOptions.TrimEntries, new[] { "" })]
    [InlineData(" a\\  , b ", SplitOptions.TrimEntries, new[] { "a\\", "b" })]
    [InlineData(" a\\  , b ", SplitOptions.TrimEntries | Escapes, new[] { "a\\ ", "b" })]
    [InlineData(" a\\  , b ", SplitOptions.TrimEntries | Converted, new[] { "a ", "b" })]
    [InlineData(" a\\\\  ,b", SplitOptions.TrimEntries | Escapes, new[] { "a\\\\", "b" })]
    public void SplitRules(string value, SplitOptions options, string[] expected)
    {
        // With trimming, an escaped trailing space survives only when escapes are interpreted. In
        // "a\\\\  " the backslash escapes the other backslash, so the spaces are trimmed.
        Assert.Equal(expected, value.Split([','], options));
    }
}
