namespace Gizmo.Web.Api.Models;

/// <summary>
/// A property that failed validation and why.
/// </summary>
public class WebApiValidationError : WebApiErrorBase
{
    public WebApiValidationError(string propertyName, string message)
    {
        PropertyName = propertyName;
        Message = message;
    }

    public string PropertyName { get; set; }

    public string Message { get; set; }
}
