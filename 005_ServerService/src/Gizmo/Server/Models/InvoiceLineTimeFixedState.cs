namespace Gizmo.Server.Models;

/// <summary>
/// Модель состояния пула фиксированного времени для записи счета-фактуры товара
/// </summary>
internal class InvoiceLineTimeFixedState : InvoiceLineTimeStateBase
{
}
