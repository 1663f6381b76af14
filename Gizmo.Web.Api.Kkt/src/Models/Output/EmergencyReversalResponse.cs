namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Emergency reversal reply. Amount is in rubles and the strings default to empty.
/// </summary>
public sealed class EmergencyReversalResponse : Common.IKkmResponse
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
