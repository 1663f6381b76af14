namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Reply to a card hold. Keep the UniversalId and Amount for the later confirm or release step.
/// </summary>
public sealed class AuthorizationByPaymentCardResponse : Common.IKkmResponse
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
