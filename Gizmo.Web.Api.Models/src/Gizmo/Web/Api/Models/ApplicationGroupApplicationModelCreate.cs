namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application group application.
/// </summary>
public class ApplicationGroupApplicationModelCreate
{
    public int ApplicationId { get; set; }
}
