using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user executable as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserExecutableModel : IWebApiModel
{
    /// <summary>
    /// Keys are the property names, so renaming a property breaks existing MessagePack payloads.
    /// </summary>
    public bool Accessible { get; set; }

    public int? ApplicationId { get; set; }

    public string Caption { get; set; }

    /// <summary>
    /// No initializer, so DeploymentProfiles and PersonalFiles are null until assigned.
    /// </summary>
    public IEnumerable<UserExecutableDeploymentProfileModel> DeploymentProfiles { get; set; }

    public string Description { get; set; }

    public int DisplayOrder { get; set; }

    public string ExecutablePath { get; set; }

    public int Id { get; set; }

    public int? ImageId { get; set; }

    public SharedLib.ApplicationModes Modes { get; set; }

    public ExecutableOptionType Options { get; set; }

    public IEnumerable<UserExecutablePersonalFileModel> PersonalFiles { get; set; }
}
