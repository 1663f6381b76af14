namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application executable task.
/// </summary>
public class ApplicationExecutableTaskModelUpdate
{
    /// <summary>
    /// Like the other link updates it has no Id; the executable and task ids identify it.
    /// </summary>
    public int ApplicationExecutableId { get; set; }

    public bool IsEnabled { get; set; }

    public bool PostTermination { get; set; }

    public bool PreDeploy { get; set; }

    public bool PreLaunch { get; set; }

    public bool PreLicenseManagement { get; set; }

    public int TaskId { get; set; }

    public int UseOrder { get; set; }
}
