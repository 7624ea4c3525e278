/*
 * Splits strings into entries with a character-driven state machine that can honour double-quoted
 * sections, backslash escape sequences, trimming, empty-entry removal and emitting the separators
 * themselves. It also has helpers to test, remove and trim around backslash escapes. The public
 * Split overloads check their arguments at call time and, for each enumeration, give a nested
 * StringSplitter a callback that yields one character at a time and null at the end. Each state
 * method reads one token through ReadToken and returns a Result holding the finished entries and
 * the next state; SplitStrings runs them until StateEnd. Look-ahead that fails to match is pushed
 * back, so later reads see those characters again in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixdalin.Foundation.Core;

public static class StringExtensions
{
    /// <summary>
    /// Space, tab, line feed, carriage return, form feed and vertical tab, each as a one-character
    /// string.
    /// </summary>
    private static readonly string[] AllWhitespacesAsStrings = " \t\n\r\f\v".Select(static c => c.ToString()).ToArray();
    /// <summary>
    /// Every Escaped form is exactly two characters: a backslash and a marker. Unescaped matches on
    /// index 1 and the CharToken table splits on indexes 0 and 1, so both rely on that length. The
    /// backslash-space pair lets an escaped space survive trimming and space separators.
    /// </summary>
    private static readonly (string Escaped, char Unescaped)[] AllEscapeSequences =
    [
        (@"\\", '\\'),
        ("\\\"", '\"'),
        (@"\ ", ' '),
        (@"\t", '\t'),
        (@"\r", '\r'),
        (@"\n", '\n'),
        (@"\f", '\f'),
        (@"\v", '\v')
    ];
    /// <summary>
    /// The same table with the unescaped character turned into a string, so each pair can be used
    /// as a plain string replacement.
    /// </summary>
    internal static readonly (string, string)[] AllEscapeSequencesAsStrings =
        AllEscapeSequences.Select(static escSeq => (escSeq.Escaped, escSeq.Unescaped.ToString())).ToArray();

    /// <summary>
    /// Splits with only the caller's options, adding no flags.
    /// </summary>
    private static readonly Func<string, string[], StringSplitOptions, IEnumerable<string>> SplitPlain =
        static (str, separators, splitOptions) => Split(str, separators, splitOptions);

    /// <summary>
    /// Adds quote and escape interpretation, so escapes are kept in their raw two-character form in
    /// the entries.
    /// </summary>
    private static readonly Func<string, string[], StringSplitOptions, IEnumerable<string>> SplitInterpretingEscapeSequences =
        static (str, separators, splitOptions) => Split(str, separators,
            splitOptions | StringSplitOptions.InterpretQuotes | StringSplitOptions.InterpretEscapeSequences);

    /// <summary>
    /// Both escape flags are needed because IsInterpretAndConvertEscapeSequences checks for both
    /// bits; with only the convert bit set, entries would not be unescaped.
    /// </summary>
    private static readonly Func<string, string[], StringSplitOptions, IEnumerable<string>> SplitConvertingEscapeSequences =
        static (str, separators, splitOptions) => Split(str, separators,
            splitOptions | StringSplitOptions.InterpretQuotes |
            StringSplitOptions.InterpretAndConvertEscapeSequences | StringSplitOptions.InterpretEscapeSequences);

    public static IEnumerable<string> Split(this string? str, IEnumerable<char> separators, StringSplitOptions splitOptions)
    {
        // Each separator character becomes a one-character separator string.
        return Split(str, separators.Select(static v => v.ToString()).ToArray(), splitOptions);
    }

    /// <summary>
    /// The splitter reads str through the captured index, one character per call, until it returns
    /// null at the end. Each enumeration starts a splitter of its own at the first character.
    /// </summary>
    public static IEnumerable<string> Split(this string? str, string[] separators, StringSplitOptions splitOptions)
    {
        // The argument checks sit outside the local iterator so they run when Split is called, not
        // later on the first MoveNext.
        Arguments.ThrowIfNull(str);
        Arguments.ThrowIfNullOrContainsNull(separators);
        return SplitFromStart(str);

        IEnumerable<string> SplitFromStart(string value)
        {
            // The index is local to this iterator call, so two enumerations of the same result
            // never share a read position.
            var index = 0;
            // The callback returns value[index] and then advances; once index reaches Length it
            // returns null, which the splitter treats as end of input.
            foreach (var piece in new StringSplitter(() => index < value.Length ? value[index++] : null, separators, splitOptions).SplitStrings())
            {
                yield return piece;
            }
        }
    }

    /// <summary>
    /// Counts the run of backslashes directly before index; an odd count means the character is
    /// escaped. For "x\\\ " at index 4 the three backslashes toggle to true; with two backslashes
    /// they escape each other and the result is false. Index 0 gives false.
    /// </summary>
    internal static bool HasEscapedCharAt(this string value, int index)
    {
        var escaped = false;
        while (--index >= 0 && value[index] == '\\')
        {
            escaped = !escaped;
        }

        return escaped;
    }

    /// <summary>
    /// Each table escape becomes its character, so "a\tb" gives a, tab, b. For a backslash before
    /// any other character, the backslash is dropped and the character kept, so "\x" gives "x".
    /// </summary>
    internal static string Unescaped(this string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch != '\\')
            {
                builder.Append(ch);
                continue;
            }

            // A lone trailing backslash has nothing to escape and is dropped.
            if (i == value.Length - 1)
            {
                break;
            }

            ch = value[++i];
            foreach (var escapeSequence in AllEscapeSequences)
            {
                if (escapeSequence.Escaped[1] == ch)
                {
                    ch = escapeSequence.Unescaped;
                    break;
                }
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Like Trim, but keeps trailing whitespace that is escaped by a backslash. All-whitespace or
    /// empty input gives start == Length and end == Length - 1, so Substring returns an empty
    /// string.
    /// </summary>
    internal static string TrimEscaped(this string value)
    {
        var start = 0;
        while (start < value.Length && char.IsWhiteSpace(value[start]))
        {
            start++;
        }

        var end = value.Length - 1;
        // Stops at whitespace that follows a backslash, because whether that whitespace is escaped
        // depends on how many backslashes come before it.
        while (end > start && char.IsWhiteSpace(value[end]) && value[end - 1] != '\\')
        {
            end--;
        }

        // Settles that last case by parity. In "ab\ " plus a space, the final space goes, then the
        // stop comes at the escaped space, which stays. In "ab\\ " the backslashes pair up, so the
        // space is removed and "ab\\" remains.
        if (end > start && char.IsWhiteSpace(value[end]) && !value.HasEscapedCharAt(end))
        {
            end--;
        }

        return value.Substring(start, end - start + 1);
    }

    /// <summary>
    /// Each splitter is used once: its state and buffers advance as SplitStrings is enumerated, so
    /// a finished splitter stays at StateEnd.
    /// </summary>
    private sealed class StringSplitter
    {
        /// <summary>
        /// Holds the characters of the entry being built until a separator, quote or end of input
        /// flushes it.
        /// </summary>
        private readonly StringBuilder _outputBuffer = new StringBuilder();
        /// <summary>
        /// Holds the characters read while trying to match one escape or separator, so they can be
        /// pushed back on a mismatch.
        /// </summary>
        private readonly StringBuilder _readAheadBuffer;
        /// <summary>
        /// A stack of pushed-back characters that ReadChar pops before calling the callback.
        /// </summary>
        private readonly StringBuilder _inputBuffer;
        private readonly Func<char?> _readChar;
        private readonly string[] _separators;
        private readonly StringSplitOptions _splitOptions;
        private State _currentState;

        public StringSplitter(Func<char?> readChar, string[] separators, StringSplitOptions splitOptions)
        {
            // Separators must be non-empty, because Max throws on an empty array. The minimum of 2
            // covers the two-character escape sequences.
            var capacity = Math.Max(separators.Max(static x => x.Length), 2);
            _readAheadBuffer = new StringBuilder(capacity);
            _inputBuffer = new StringBuilder(capacity);
            _readChar = readChar;
            _separators = separators;
            _splitOptions = splitOptions;
            _currentState = StateStart;
        }

        private bool IsIncludeSeparators
        {
            get => (_splitOptions & StringSplitOptions.IncludeSeparators) == StringSplitOptions.IncludeSeparators;
        }

        /// <summary>
        /// True only when both escape bits are set; the convert bit alone does nothing.
        /// </summary>
        private bool IsInterpretAndConvertEscapeSequences
        {
            get =>
                (_splitOptions &
                 (StringSplitOptions.InterpretAndConvertEscapeSequences |
                  StringSplitOptions.InterpretEscapeSequences))
                == (StringSplitOptions.InterpretAndConvertEscapeSequences |
                    StringSplitOptions.InterpretEscapeSequences);
        }

        private bool IsInterpretEscapeSequences
        {
            get => (_splitOptions & StringSplitOptions.InterpretEscapeSequences) ==
                   StringSplitOptions.InterpretEscapeSequences;
        }

        private bool IsInterpretQuotes
        {
            get => (_splitOptions & StringSplitOptions.InterpretQuotes) == StringSplitOptions.InterpretQuotes;
        }

        private bool IsRemoveEmptyEntries
        {
            get => (_splitOptions & StringSplitOptions.RemoveEmptyEntries) == StringSplitOptions.RemoveEmptyEntries;
        }

        private bool IsTrimEntries
        {
            get => (_splitOptions & StringSplitOptions.TrimEntries) == StringSplitOptions.TrimEntries;
        }

        /// <summary>
        /// Entries come out in input order, with a separator right after the entry it ends when
        /// IncludeSeparators is set. With RemoveEmptyEntries, zero-length entries are dropped,
        /// including the single "" that empty input produces.
        /// </summary>
        public IEnumerable<string> SplitStrings()
        {
            var previousState = _currentState;
            // Delegates built from the same method on the same splitter compare equal, so a fresh
            // State delegate can be compared with the stored one.
            while (new State(StateEnd) != _currentState)
            {
                // previousState starts equal to StateStart and then always holds the state that
                // ran last, which lets StateEmptyBuffer tell whether it follows a closing quote.
                var result = _currentState(previousState);
                foreach (var entry in result.Output)
                {
                    if (entry.Length > 0 || !IsRemoveEmptyEntries)
                    {
                        yield return entry;
                    }
                }

                previousState = _currentState;
                _currentState = result.NextState;
            }
        }

        /// <summary>
        /// A leading separator first yields an empty entry, so ",a" gives "" and "a", and empty
        /// input gives one "".
        /// </summary>
        private Result StateStart(State previousState)
        {
            switch (ReadToken(false))
            {
                case SeparatorToken t:
                    return new Result(
                        IsIncludeSeparators ? [string.Empty, t.Content] : [string.Empty],
                        new State(StateEmptyBuffer));

                case QuoteToken:
                    return new Result(Enumerable.Empty<string>(), new State(StateParseQuotedString));

                case CharToken t:
                    t.AppendTo(_outputBuffer);
                    return new Result(Enumerable.Empty<string>(), new State(StateParseNonQuotedString));

                default:
                    return new Result([string.Empty], new State(StateEnd));
            }
        }

        /// <summary>
        /// Runs after a separator or a closing quote, with the output buffer empty.
        /// </summary>
        private Result StateEmptyBuffer(State previousState)
        {
            switch (ReadToken(false))
            {
                case SeparatorToken t:
                    // A separator straight after a closing quote only ends that quoted entry, so
                    // "\"a\",b" gives "a" and "b", not an extra "". A second separator in a row
                    // does emit "", because previousState is then StateEmptyBuffer: "a,,b" gives
                    // "a", "", "b".
                    if (new State(StateParseQuotedString) == previousState)
                    {
                        return new Result(IsIncludeSeparators ? new[] { t.Content } : Enumerable.Empty<string>(),
                            new State(StateEmptyBuffer));
                    }

                    return new Result(IsIncludeSeparators ? [string.Empty, t.Content] : [string.Empty],
                        new State(StateEmptyBuffer));

                case QuoteToken:
                    return new Result(Enumerable.Empty<string>(), new State(StateParseQuotedString));

                case CharToken t:
                    t.AppendTo(_outputBuffer);
                    return new Result(Enumerable.Empty<string>(), new State(StateParseNonQuotedString));

                default:
                {
                    // A trailing separator yields a last empty entry ("a," gives "a" and ""), but
                    // input ending right after a closing quote does not.
                    return new State(StateParseQuotedString) == previousState
                        ? new Result(Enumerable.Empty<string>(), new State(StateEnd))
                        : new Result([string.Empty], new State(StateEnd));
                }
            }
        }

        private Result StateParseNonQuotedString(State previousState)
        {
            switch (ReadToken(false))
            {
                case SeparatorToken t:
                    {
                        var output = _outputBuffer.ToString();
                        _outputBuffer.Clear();
                        // Trimming comes before unescaping so that whitespace produced by an
                        // escape such as \t is not trimmed away.
                        output = Trim(output);
                        if (IsInterpretAndConvertEscapeSequences)
                        {
                            output = output.Unescaped();
                        }

                        return new Result(IsIncludeSeparators ? [output, t.Content] : [output],
                            new State(StateEmptyBuffer));
                    }

                // A quote in the middle of an unquoted entry ends that entry and starts a quoted
                // one, so ab"cd" gives "ab" and "cd".
                case QuoteToken:
                    {
                        var output = _outputBuffer.ToString();
                        _outputBuffer.Clear();
                        output = Trim(output);
                        if (IsInterpretAndConvertEscapeSequences)
                        {
                            output = output.Unescaped();
                        }

                        return new Result([output], new State(StateParseQuotedString));
                    }

                case CharToken t:
                    t.AppendTo(_outputBuffer);
                    return new Result(Enumerable.Empty<string>(), new State(StateParseNonQuotedString));

                default:
                    {
                        var output = _outputBuffer.ToString();
                        output = Trim(output);
                        if (IsInterpretAndConvertEscapeSequences)
                        {
                            output = output.Unescaped();
                        }

                        return new Result([output], new State(StateEnd));
                    }
            }
        }

        /// <summary>
        /// Quoted content is never trimmed, and an unclosed quote still yields what was read when
        /// input ends.
        /// </summary>
        private Result StateParseQuotedString(State previousState)
        {
            // Passing true disables separator matching, so separators inside quotes stay part of
            // the entry.
            switch (ReadToken(true))
            {
                case QuoteToken:
                    {
                        var output = _outputBuffer.ToString();
                        _outputBuffer.Clear();
                        if (IsInterpretAndConvertEscapeSequences)
                        {
                            output = output.Unescaped();
                        }

                        return new Result([output], new State(StateEmptyBuffer));
                    }

                case CharToken t:
                    t.AppendTo(_outputBuffer);
                    return new Result(Enumerable.Empty<string>(), new State(StateParseQuotedString));

                default:
                    {
                        var output = _outputBuffer.ToString();
                        if (IsInterpretAndConvertEscapeSequences)
                        {
                            output = output.Unescaped();
                        }

                        return new Result([output], new State(StateEnd));
                    }
            }
        }

        /// <summary>
        /// With escapes interpreted, TrimEscaped keeps a trailing escaped space such as "\ ".
        /// </summary>
        private string Trim(string value)
        {
            return IsTrimEntries ? IsInterpretEscapeSequences ? value.TrimEscaped() : value.Trim() : value;
        }

        /// <summary>
        /// SplitStrings stops before running this state, so reaching it means the machine was
        /// driven past the end.
        /// </summary>
        private Result StateEnd(State previousState)
        {
            throw new InvalidOperationException($"Reached '{nameof(StateEnd)}'");
        }

        /// <summary>
        /// Each escape becomes a two-character token, so it is matched as one unit and appended
        /// raw.
        /// </summary>
        private static readonly CharToken[] AllEscapeSequencesAsCharTokens = AllEscapeSequences
            .Select(static t => new CharToken(t.Escaped[0], t.Escaped[1])).ToArray();

        /// <summary>
        /// Escapes are tried before separators and quotes, so "\"" inside quotes does not close
        /// them. With a space separator, "\ " does not split. Separators are tried in array order
        /// and the first match wins, so a separator listed before a longer one that shares its
        /// prefix hides it.
        /// </summary>
        private IToken ReadToken(bool insideQuotes)
        {
            if (IsInterpretEscapeSequences)
            {
                foreach (var token in AllEscapeSequencesAsCharTokens)
                {
                    if (ReadCharSequence(token.AsEnumerable()))
                    {
                        return token;
                    }
                }
            }

            if (!insideQuotes)
            {
                foreach (var separator in _separators)
                {
                    if (ReadCharSequence(separator))
                    {
                        return new SeparatorToken(separator);
                    }
                }
            }

            // A double quote is special only with InterpretQuotes; otherwise it is ordinary
            // content.
            switch (ReadChar())
            {
                case '"' when IsInterpretQuotes:
                    return new QuoteToken();

                case { } t:
                    return new CharToken(t);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns true only if the whole sequence was read. Otherwise it pushes back every
        /// character it consumed, including the mismatching one.
        /// </summary>
        private bool ReadCharSequence(IEnumerable<char> sequence)
        {
            var result = true;
            foreach (var expected in sequence)
            {
                var readChar = ReadChar();
                if (readChar is not { } actual)
                {
                    result = false;
                    break;
                }

                _readAheadBuffer.Append(actual);
                if (expected != actual)
                {
                    result = false;
                    break;
                }
            }

            if (result)
            {
                _readAheadBuffer.Clear();
                return true;
            }

            // Popping the read-ahead from the end and pushing onto the input stack reverses the
            // order twice. After a failed try of "ax" against "ab", ReadChar returns 'a' and then
            // 'b'.
            while (_readAheadBuffer.Length > 0)
            {
                var v = _readAheadBuffer[^1];
                _readAheadBuffer.Length--;
                PushChar(v);
            }

            return false;
        }

        /// <summary>
        /// Pushed-back characters win over new input, so the callback is called only when the stack
        /// is empty.
        /// </summary>
        private char? ReadChar()
        {
            if (_inputBuffer.Length == 0)
            {
                return _readChar();
            }

            var v = _inputBuffer[^1];
            _inputBuffer.Length--;
            return v;
        }

        /// <summary>
        /// Only ReadCharSequence pushes characters back, in reverse order.
        /// </summary>
        private void PushChar(char value)
        {
            _inputBuffer.Append(value);
        }

        private interface IToken
        {
        }

        /// <summary>
        /// Each state reads one token and returns the entries it completed together with the state
        /// to run next.
        /// </summary>
        private delegate Result State(State previousState);

        private readonly record struct CharToken : IToken
        {
            private readonly Lazy<char[]> _chars;

            public CharToken(char first, char? second = null)
            {
                First = first;
                Second = second;
                // Two-character arrays exist only for escape tokens, and AsEnumerable is only
                // called on those table tokens.
                _chars = new Lazy<char[]>(() => second is { } t ? [first, t] : [first]);
            }

            public char First { get; }

            public char? Second { get; }

            public void AppendTo(StringBuilder builder)
            {
                builder.Append(First);
                if (Second is { } v)
                {
                    builder.Append(v);
                }
            }

            public IEnumerable<char> AsEnumerable()
            {
                return _chars.Value;
            }
        }

        private readonly record struct QuoteToken : IToken
        {
        }

        /// <summary>
        /// Content is the matched separator text, emitted as its own entry when IncludeSeparators
        /// is set.
        /// </summary>
        private readonly record struct SeparatorToken : IToken
        {
            public SeparatorToken(string content)
            {
                Content = content;
            }

            public string Content { get; }
        }

        /// <summary>
        /// Output may be empty when a step only adds to the buffer; NextState may be the same state
        /// again.
        /// </summary>
        private readonly record struct Result
        {
            public Result(IEnumerable<string> output, State nextState)
            {
                Output = output;
                NextState = nextState;
            }

            public IEnumerable<string> Output { get; }

            public State NextState { get; }
        }
    }
}
