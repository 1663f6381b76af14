/*
 * Carries a user's id, name, email, deleted and disabled flags, password and salt bytes, and
 * permissions, all set only at initialization.
 */
namespace Gizmo.Server.Models;

public sealed class UserInfo
{
    public int Id { get; init; }

    public string Username { get; init; }

    public string Email { get; init; }

    public bool IsDeleted { get; init; }

    public bool IsDisabled { get; init; }

    public byte[] Password { get; init; }

    public byte[] Salt { get; init; }

    public IEnumerable<PermissionInfo> Permissions { get; init; }
}
