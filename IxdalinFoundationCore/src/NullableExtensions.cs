namespace Ixdalin.Foundation.Core;

public static class NullableExtensions
{
    /// <summary>
    /// Returns the value, or throws when it is null against the caller's expectation.
    /// </summary>
    public static T NotNull<T>(this T? value) where T : class
    {
        return value ?? throw new InvalidOperationException($"Value of type {typeof(T).Name} is null");
    }
}
