namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application group application as the web API returns it.
/// </summary>
public class ApplicationGroupApplicationModel
{
    public int ApplicationGroupId { get; set; }

    public int ApplicationId { get; set; }
}
