namespace Gizmo.Web.Api.Models;

/// <summary>
/// A property that failed model binding validation, with all its messages.
/// </summary>
public class WebApiValidationErrors : WebApiErrorBase
{
    public string PropertyName { get; set; }

    public string[] Messages { get; set; }
}
