namespace Gizmo.Server.Models;

/// <summary>
/// Модель состояния пула фиксированного времени для записи счета-фактуры товара
/// </summary>
internal class InvoiceLineTimeFixedState : InvoiceLineTimeStateBase
{
    public int InvoiceLineTimeId { get; init; }

    public int? BillTimeFixedId { get; init; }

    public int? PackageTimePurchaseId { get; init; }

    public DateTime PeriodExpires { get; init; }
}
