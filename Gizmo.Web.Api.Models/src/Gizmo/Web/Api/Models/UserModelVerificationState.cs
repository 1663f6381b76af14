using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Four independent flags; nothing here prevents several from being true at once.
/// </summary>
[MessagePackObject(true)]
public class UserModelVerificationState
{
    public bool IsAssigned { get; set; }

    public bool IsVerificationExpired { get; set; }

    public bool IsVerificationPending { get; set; }

    public bool IsVerified { get; set; }
}
