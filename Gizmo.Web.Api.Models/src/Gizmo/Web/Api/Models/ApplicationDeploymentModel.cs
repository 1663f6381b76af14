using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application deployment as the web API returns it.
/// </summary>
public class ApplicationDeploymentModel : IWebApiModel
{
    public string Destination { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public SharedLib.DeployOptionType Options { get; set; }

    public string Source { get; set; }
}
