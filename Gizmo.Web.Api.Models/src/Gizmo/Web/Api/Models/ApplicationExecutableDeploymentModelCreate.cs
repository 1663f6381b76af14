namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application executable deployment.
/// </summary>
public class ApplicationExecutableDeploymentModelCreate
{
    public int DeploymentId { get; set; }

    public int UseOrder { get; set; }
}
