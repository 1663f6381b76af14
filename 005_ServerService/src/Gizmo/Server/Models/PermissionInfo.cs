namespace Gizmo.Server.Models;

internal sealed class PermissionInfo
{
    public string Type { get; init; }
    public string Value { get; init; }
}
