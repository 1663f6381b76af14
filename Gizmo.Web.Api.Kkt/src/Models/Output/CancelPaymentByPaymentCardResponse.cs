namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Reply to cancelling a card payment. The strings default to empty rather than null.
/// </summary>
public sealed class CancelPaymentByPaymentCardResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }

    /// <summary>
    /// Сумма операции в рублях (нужно для проверки совпадения суммы Чека).
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Текст слип чека.
    /// </summary>
    public string Slip { get; set; } = string.Empty;

    /// <summary>
    /// Универсальный идентификатор.
    /// </summary>
    public string UniversalId { get; set; } = string.Empty;
}
