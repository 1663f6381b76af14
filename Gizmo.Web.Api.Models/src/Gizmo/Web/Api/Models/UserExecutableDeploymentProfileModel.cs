using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user executable deployment profile as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserExecutableDeploymentProfileModel
{
    public int DeploymentProfileId { get; set; }
}
