namespace Gizmo.Web.Api.Models;

public class UserAccessTokenRefreshRequestModel
{
    /// <summary>
    /// Both tokens are sent together in one request.
    /// </summary>
    public string RefreshToken { get; set; }

    public string Token { get; set; }
}
