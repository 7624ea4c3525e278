using System.Diagnostics.CodeAnalysis;

namespace Ixdalin.Foundation.Core;

/// <summary>
/// The outcome of an operation: either a value or the error it failed with. A value or an error
/// converts to it implicitly, so an operation can return either one.
/// </summary>
public readonly struct Result<TValue, TError>
{
    internal Result(bool isOk, TValue? value, TError? failure)
    {
        IsOk = isOk;
        Value = value;
        Failure = failure;
    }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Failure))]
    public bool IsOk { get; }

    public TValue? Value { get; }

    public TError? Failure { get; }

    public static implicit operator Result<TValue, TError>(TValue value) => Result.FromValue<TValue, TError>(value);

    public static implicit operator Result<TValue, TError>(TError failure) => Result.FromFailure<TValue, TError>(failure);

    public Result<TValue, TNewError> MapFailure<TNewError>(Func<TError, TNewError> map)
    {
        return IsOk ? Result.FromValue<TValue, TNewError>(Value) : Result.FromFailure<TValue, TNewError>(map(Failure));
    }

    public Result<TValue, TError> OnFailure(Action<TError> action)
    {
        if (!IsOk)
        {
            action(Failure);
        }

        return this;
    }

    public TResult Match<TResult>(Func<TValue, TResult> onValue, Func<TError, TResult> onFailure)
    {
        return IsOk ? onValue(Value) : onFailure(Failure);
    }

    public bool TryGetOk([MaybeNullWhen(false)] out TValue value)
    {
        value = Value;
        return IsOk;
    }
}

public static class Result
{
    public static Result<Unit, TError> Ok<TError>() => FromValue<Unit, TError>(default);

    public static Result<TValue, TError> FromValue<TValue, TError>(TValue value) => new(true, value, default);

    public static Result<TValue, TError> FromFailure<TValue, TError>(TError failure) => new(false, default, failure);

    /// <summary>
    /// Runs the function; an exception it throws, unless critical, becomes the failure.
    /// </summary>
    public static Result<TValue, Exception> FromFunc<TValue>(Func<TValue> func)
    {
        try
        {
            return FromValue<TValue, Exception>(func());
        }
        catch (Exception ex) when (!ex.IsCritical())
        {
            return FromFailure<TValue, Exception>(ex);
        }
    }

    public static Result<Unit, Exception> FromAction(Action action)
    {
        return FromFunc(() =>
        {
            action();
            return default(Unit);
        });
    }

    /// <summary>
    /// The form of <see cref="Result{TValue, TError}.MapFailure{TNewError}"/> that names both error types.
    /// </summary>
    public static Result<Unit, TNewError> MapFailure<TNewError, TError>(this Result<Unit, TError> result, Func<TError, TNewError> map)
    {
        return result.MapFailure(map);
    }

    /// <summary>
    /// The value, or null for a failure.
    /// </summary>
    public static TValue? OrElseDefaultRef<TValue, TError>(this Result<TValue, TError> result) where TValue : class
    {
        return result.IsOk ? result.Value : null;
    }

    public static TValue OrElseThrow<TValue, TException>(this Result<TValue, TException> result) where TException : Exception
    {
        return result.IsOk ? result.Value : throw result.Failure;
    }
}
