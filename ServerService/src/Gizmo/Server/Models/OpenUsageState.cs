namespace Gizmo.Server.Models;

/// <summary>
/// Информация об открытой сессии использования
/// </summary>
internal sealed class OpenUsageState
{
    /// <summary>
    /// Id пользователя
    /// </summary>
    public int UserId { get; init; }

    /// <summary>
    /// Является ли пользователь гостевым
    /// </summary>
    public bool IsGuest { get; init; }

    /// <summary>
    /// Время окончания использования. Null, если неограничено
    /// </summary>
    public DateTime? EndTime { get; init; }
}
