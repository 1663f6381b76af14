using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Members are keyed by property name, so renaming one changes the wire format.
/// </summary>
[MessagePackObject(true)]
public class AccountCreationCompleteResultModelByToken
{
    /// <summary>
    /// Nullable; no id is set when no user was created.
    /// </summary>
    public int? CreatedUserId { get; set; }

    public AccountCreationByTokenCompleteResultCode Result { get; set; }
}
