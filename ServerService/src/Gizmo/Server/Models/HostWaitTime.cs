namespace Gizmo.Server.Models;

/// Максимальное допустимое время простоя хоста
internal sealed class HostWaitTime
{
    /// A host without active sessions is free now (0); while users are on it the time is not known (null).
    public HostWaitTime(int hostId, IEnumerable<int> activeSessionUserIds)
    {
        HostId = hostId;
        MaxWaitTime = activeSessionUserIds.Any() ? null : 0;
    }

    /// Id хоста
    public int HostId { get; init; }

    /// Значение в минутах. Если null - неопределено или никогда
    public double? MaxWaitTime { get; set; }
}
