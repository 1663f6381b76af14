namespace Gizmo.Web.Api.Models;

public enum CredentialLoginResult
{
    /// <summary>
    /// Success is zero, the default of any unset field of this type.
    /// </summary>
    Success,
    NotExist,
    NotCredited,
}
