namespace Gizmo.Web.Api.Models;

public class AccountCreationResult
{
    public string Message { get; set; }

    public AccountCreationCompleteResultCode Result { get; set; }

    /// <summary>
    /// Nullable; no id is set when no account was created.
    /// </summary>
    public int? UserId { get; set; }
}
