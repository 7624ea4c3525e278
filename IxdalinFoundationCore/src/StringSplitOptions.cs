namespace Ixdalin.Foundation.Core;

/// <summary>
/// The options of <see cref="StringExtensions.Split(string?, string[], StringSplitOptions)"/>.
/// </summary>
[Flags]
public enum StringSplitOptions
{
    RemoveEmptyEntries = 1,
    TrimEntries = 2,
    IncludeSeparators = 4,
    InterpretQuotes = 8,
    InterpretEscapeSequences = 16,
    InterpretAndConvertEscapeSequences = 32
}
