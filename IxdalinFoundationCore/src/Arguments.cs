using NotNullAttribute = System.Diagnostics.CodeAnalysis.NotNullAttribute;
using System.Runtime.CompilerServices;

namespace Ixdalin.Foundation;

/// <summary>
/// Argument checks. Each one returns the value it checked, so a check can stand inside an
/// expression. The parameter name defaults to the expression the caller passed.
/// </summary>
public static class Arguments
{
    public static T ThrowIfNull<T>([NotNull] this T? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        return value ?? throw new ArgumentNullException(paramName);
    }

    public static string ThrowIfNullOrWhitespace([NotNull] string? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, paramName);
        return value;
    }

    /// <summary>
    /// Throws an <see cref="ArgumentException"/> with the message when the predicate holds for the value.
    /// </summary>
    public static T ThrowIf<T>(this T value, Func<T, bool> predicate, string? paramName, string message)
    {
        return predicate(value) ? throw new ArgumentException(message, paramName) : value;
    }

    public static IEnumerable<T> ThrowIfNullOrContainsNull<T>([NotNull] IEnumerable<T>? values, [CallerArgumentExpression(nameof(values))] string? paramName = null)
    {
        return ThrowIfContainsNull(ThrowIfNull(values, paramName), paramName);
    }

    public static IEnumerable<T> ThrowIfContainsNull<T>(IEnumerable<T> values, [CallerArgumentExpression(nameof(values))] string? paramName = null)
    {
        return values.Any(value => value is null) ? throw new ArgumentException("Value cannot contain null", paramName) : values;
    }

    public static IEnumerable<T> ThrowIfEmpty<T>([NotNull] IEnumerable<T>? values, [CallerArgumentExpression(nameof(values))] string? paramName = null)
    {
        return ThrowIfNull(values, paramName).Any() ? values : throw new ArgumentException("Value cannot be empty", paramName);
    }

    public static DateTime ThrowIfDateTimeKindNotUtc(DateTime value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        return value.Kind == DateTimeKind.Utc ? value : throw new ArgumentException("Value must be a UTC time", paramName);
    }
}
