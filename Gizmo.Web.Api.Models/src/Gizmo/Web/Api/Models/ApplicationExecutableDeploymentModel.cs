namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application executable deployment as the web API returns it.
/// </summary>
public class ApplicationExecutableDeploymentModel
{
    public int ApplicationExecutableId { get; set; }

    public int DeploymentId { get; set; }

    public int UseOrder { get; set; }
}
