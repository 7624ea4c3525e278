namespace Ixdalin.Foundation.Core;

/// <summary>
/// The value of a <see cref="Result{TValue, TError}"/> that succeeds without a value to return.
/// </summary>
public readonly record struct Unit;
