using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;

namespace Gizmo.Server.Models;

/// <summary>
/// Параметры для расчета напоминаний об использовании времени
/// </summary>
public sealed class UserUsageTimeLevelParameters
{
    public DefaultDbContext DbContext { get; init; }

    /// <summary>
    /// A single CurrentTime lets every calculation use the same instant.
    /// </summary>
    public DateTime CurrentTime { get; init; }

    /// <summary>
    /// Группа хостов, для которой расчитывать напоминание
    /// </summary>
    public int? HostGroupId { get; init; }

    public UserMember User { get; init; }

    public UsageSession[] UsageSessions { get; init; }

    public Usage[] Usages { get; init; }

    /// <summary>
    /// UserBalance is the only mutable member, so calculations may update it in place.
    /// </summary>
    public decimal UserBalance { get; set; }
    
    /// Есть ли сессия использования у текущего пользователя
    public bool IsActiveUserSession { get; init; }
}
