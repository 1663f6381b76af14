/*
 * Pairs a Click result code with a message; Result<T> carries it as the failure case, and Unwrap
 * throws with its Message.
 */
using static Gizmo.PaymentProviders.Enums.ClickEnums;

namespace Gizmo.PaymentProviders.Models.Click;

public sealed record Error
{
    public Error(
        ClickResultCode code,
        string message
    )
    {
        this.Code = code;
        this.Message = message;
    }

    public ClickResultCode Code { get; init; }

    public string Message { get; init; }
}
