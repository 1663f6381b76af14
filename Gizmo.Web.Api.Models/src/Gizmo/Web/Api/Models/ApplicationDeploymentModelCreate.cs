namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application deployment.
/// </summary>
public class ApplicationDeploymentModelCreate
{
}
