/*
 * Describes a permission as a pair of type and value strings.
 */
namespace Gizmo.Server.Models;

public sealed class PermissionInfo
{
    public string Type { get; init; }
    public string Value { get; init; }
}
