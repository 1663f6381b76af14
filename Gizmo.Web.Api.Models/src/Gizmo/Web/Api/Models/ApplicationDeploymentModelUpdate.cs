using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application deployment.
/// </summary>
public class ApplicationDeploymentModelUpdate : IModelIntIdentifier
{
    public string Destination { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public SharedLib.DeployOptionType Options { get; set; }

    public string Source { get; set; }
}
