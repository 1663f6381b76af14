namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application deployment as the web API returns it.
/// </summary>
public class ApplicationDeploymentModel
{
}
