namespace Gizmo.Server.Models;

/// Максимальное допустимое время простоя хоста
internal sealed class HostWaitTime
{
    /// Id хоста
    public int HostId { get; init; }

    /// Значение в минутах. Если null - неопределено или никогда
    public double? MaxWaitTime { get; set; }
}
