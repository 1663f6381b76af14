using Gizmo.Web.Api.Models.Abstractions;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application executable as the web API returns it.
/// </summary>
public class ApplicationExecutableModel : IWebApiModel
{
    public bool Accessible { get; set; }

    public int? ApplicationId { get; set; }

    /// <summary>
    /// ApplicationModes is a class of independent bools, so any mix of modes can be set at once.
    /// </summary>
    public ApplicationModes ApplicationModes { get; set; }

    public string Arguments { get; set; }

    public string Caption { get; set; }

    public int? DefaultDeploymentId { get; set; }

    public string Description { get; set; }

    public int? DisplayOrder { get; set; }

    public ApplicationExecutableModelOptions ExecutableOptions { get; set; }

    public string ExecutablePath { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public SharedLib.LicenseReservationType ReservationType { get; set; }

    /// <summary>
    /// RunMode is a plain int, not an enum, and this type checks no value.
    /// </summary>
    public int RunMode { get; set; }

    public string WorkingDirectory { get; set; }
}
