using SharedLib;

namespace Gizmo.Server.Models;

/// <summary>
/// Модель состояния временного товара для записи счета-фактуры
/// </summary>
internal class InvoiceLineTimeState : InvoiceLineTimeStateBase
{
    /// <summary>
    /// Time product this pool belongs to, distinct from the base Id, which identifies the pool
    /// record itself.
    /// </summary>
    public int ProductTimeId { get; init; }

    public ExpireFromOptionType ExpireFromOptions { get; init; }

    public ProductTimeExpirationOptionType ExpirationOptions { get; init; }

    public PeriodOptionType UsePeriodOptions { get; init; }

    public bool IsUsedOnMultipleSessions { get; init; }

    public DateTime? UsePeriodStart { get; init; }

    public DateTime? UsePeriodEnd { get; init; }

    public int UseOrder { get; init; }

    /// <summary>
    /// Период использования для каждого из дней недели
    /// </summary>
    public Dictionary<DayOfWeek, IEnumerable<InvoiceLineTimeDayTimePeriod>> UsePeriods { get; init; }

    /// <summary>
    /// Хосты и группы хостов, для которых недоступно использование
    /// </summary>
    public HashSet<int> DisallowedHostsGroups { get; init; }

    /// <summary>
    /// Read together with ExpireAfterType, so change the two as a pair.
    /// </summary>
    public int ExpireAfter { get; init; }

    public ExpireAfterType ExpireAfterType { get; init; }

    public int ExpireAtDayTimeMinute { get; init; }

    public string ProductName { get; init; }
}
