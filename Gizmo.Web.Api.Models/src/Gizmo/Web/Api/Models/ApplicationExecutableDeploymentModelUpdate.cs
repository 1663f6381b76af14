namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application executable deployment.
/// </summary>
public class ApplicationExecutableDeploymentModelUpdate
{
    public int ApplicationExecutableId { get; set; }

    public int DeploymentId { get; set; }

    public int UseOrder { get; set; }
}
