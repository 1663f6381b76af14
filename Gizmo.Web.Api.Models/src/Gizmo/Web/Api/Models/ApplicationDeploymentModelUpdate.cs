namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application deployment.
/// </summary>
public class ApplicationDeploymentModelUpdate
{
}
