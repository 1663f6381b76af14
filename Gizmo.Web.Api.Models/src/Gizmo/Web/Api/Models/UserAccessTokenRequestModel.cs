namespace Gizmo.Web.Api.Models;

/// <summary>
/// This holds only the username and password, and both are null when unset.
/// </summary>
public class UserAccessTokenRequestModel
{
    public string Password { get; set; }

    public string Username { get; set; }
}
