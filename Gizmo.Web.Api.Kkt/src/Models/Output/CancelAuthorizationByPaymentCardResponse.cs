namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Reply to releasing a card hold. Amount is in rubles and can be compared with the check total.
/// </summary>
public sealed class CancelAuthorizationByPaymentCardResponse : Common.IKkmResponse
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
