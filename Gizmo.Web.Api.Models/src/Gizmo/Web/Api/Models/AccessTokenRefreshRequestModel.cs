namespace Gizmo.Web.Api.Models;

public class AccessTokenRefreshRequestModel
{
    /// <summary>
    /// Optional, as in AccessTokenRequestModel.
    /// </summary>
    public int? BranchId { get; set; }

    public string RefreshToken { get; set; }

    public int? RegisterId { get; set; }

    public string Token { get; set; }
}
