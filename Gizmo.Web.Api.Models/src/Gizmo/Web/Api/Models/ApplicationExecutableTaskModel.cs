namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application executable task as the web API returns it.
/// </summary>
public class ApplicationExecutableTaskModel
{
    public int ApplicationExecutableId { get; set; }

    public bool IsEnabled { get; set; }

    public bool PostTermination { get; set; }

    public bool PreDeploy { get; set; }

    public bool PreLaunch { get; set; }

    public bool PreLicenseManagement { get; set; }

    public int TaskId { get; set; }

    public int UseOrder { get; set; }
}
