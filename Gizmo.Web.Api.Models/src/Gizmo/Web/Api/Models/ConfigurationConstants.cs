namespace Gizmo.Web.Api.Models;

/// <summary>
/// Names of the web API authentication schemes.
/// </summary>
public static class ConfigurationConstants
{
    public const string AuthenticationBasicSchemeName = "Basic";

    public const string AuthenticationTokenSchemeName = "Bearer";
}
