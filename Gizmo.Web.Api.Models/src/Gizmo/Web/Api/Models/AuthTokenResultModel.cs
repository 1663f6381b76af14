namespace Gizmo.Web.Api.Models;

/// <summary>
/// Plain class with no serializer attributes; both token strings default to null.
/// </summary>
public class AuthTokenResultModel
{
    public string RefreshToken { get; set; }

    public string Token { get; set; }
}
