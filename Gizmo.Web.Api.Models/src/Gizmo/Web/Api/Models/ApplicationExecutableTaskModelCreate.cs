namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application executable task.
/// </summary>
public class ApplicationExecutableTaskModelCreate
{
    public bool IsEnabled { get; set; }

    public bool PostTermination { get; set; }

    public bool PreDeploy { get; set; }

    public bool PreLaunch { get; set; }

    public bool PreLicenseManagement { get; set; }

    public int TaskId { get; set; }

    public int UseOrder { get; set; }
}
