namespace Gizmo.Web.Api.Models;

/// <summary>
/// Envelope of every web API answer.
/// </summary>
public abstract class WebApiResponseBase
{
    public int HttpStatusCode { get; set; }
}
