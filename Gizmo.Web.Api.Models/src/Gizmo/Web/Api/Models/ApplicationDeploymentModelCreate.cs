namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application deployment.
/// </summary>
public class ApplicationDeploymentModelCreate
{
    public string Destination { get; set; }

    public string Name { get; set; }

    public SharedLib.DeployOptionType Options { get; set; }

    public string Source { get; set; }
}
