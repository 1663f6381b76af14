namespace Gizmo.Web.Api.Models;

/// <summary>
/// When serializing through this base, System.Text.Json writes the listed derived type's own
/// properties.
/// </summary>
[System.Text.Json.Serialization.JsonDerivedType(typeof(WebApiValidationError))]
[System.Text.Json.Serialization.JsonDerivedType(typeof(WebApiValidationErrors))]
public abstract class WebApiErrorBase
{
}
