using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application executable model and its create and update models share.
/// </summary>
public interface IApplicationExecutableModel
{
    bool Accessible { get; set; }

    int? ApplicationId { get; set; }

    ApplicationModes ApplicationModes { get; set; }

    string Arguments { get; set; }

    string Caption { get; set; }

    int? DefaultDeploymentId { get; set; }

    string Description { get; set; }

    int? DisplayOrder { get; set; }

    ApplicationExecutableModelOptions ExecutableOptions { get; set; }

    string ExecutablePath { get; set; }

    SharedLib.LicenseReservationType ReservationType { get; set; }

    int RunMode { get; set; }

    string WorkingDirectory { get; set; }
}
