namespace Gizmo.Server.Models;

/// <summary>
/// Модель состояния временного товара для записи счета-фактуры
/// </summary>
internal abstract class InvoiceLineTimeStateBase
{
    /// <summary>
    /// Id записи пула времени товара для счета-фактуры
    /// </summary>
    public int Id { get; init; }
        
    public int UserId { get; init; }

    /// <summary>
    /// AvailableSeconds goes negative if UsedSeconds exceeds this, since nothing here clamps it.
    /// Example: 3600 total and 4000 used gives -400.
    /// </summary>
    public double TotalSeconds { get; init; }

    /// <summary>
    /// Количество использованных секунд
    /// </summary>
    public double UsedSeconds { get; set; }

    /// <summary>
    /// Количество доступных секунд
    /// </summary>
    public double AvailableSeconds => TotalSeconds - UsedSeconds;

    public DateTime PurchaseDate { get; init; }

    /// <summary>
    /// Дата первого использования времени из записи
    /// </summary>
    public DateTime? FirstUsageDate { get; set; }

    /// <summary>
    /// Использованное количество секунд из записи на момент инициализации состояния
    /// </summary>
    public double InitialUsedSeconds { get; init; }

    /// <summary>
    /// Откатить изменения состояния
    /// </summary>
    public void Restore()
    {
        // Rolls back only UsedSeconds; a FirstUsageDate set after initialization is not reset.
        UsedSeconds = InitialUsedSeconds;
    }
}
