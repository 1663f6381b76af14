/*
 * Holds either a value or an Error; the implicit conversions let a method returning Result<T>
 * return a T or an Error directly.
 */
namespace Gizmo.PaymentProviders.Models.Click;

public sealed record Result<T>
{
    public Result(T value) => this.Value = value;
    public Result(Error error) => this.Error = error;

    public T? Value { get; init; }

    public Error? Error { get; init; }

    public static implicit operator Result<T>(T value)
        => new(value);

    public static implicit operator Result<T>(Error error)
        => new(error);

    public static Result<T> FromValue(T value)
        => new(value);

    public static Result<T> FromError(Error error)
        => new(error);

    /// <summary>
    /// Success depends only on Error being null; a SignatureError result with message "sign" makes
    /// this throw InvalidOperationException("sign").
    /// </summary>
    public T Unwrap() =>
        this.Error is null ? Value! : throw new InvalidOperationException(this.Error.Message);
}
