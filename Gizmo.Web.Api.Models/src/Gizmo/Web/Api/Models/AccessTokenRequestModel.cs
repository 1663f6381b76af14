namespace Gizmo.Web.Api.Models;

public class AccessTokenRequestModel
{
    /// <summary>
    /// Nullable, so a token can be asked for without a branch or register.
    /// </summary>
    public int? BranchId { get; set; }

    public string Password { get; set; }

    public int? RegisterId { get; set; }

    public string Username { get; set; }
}
