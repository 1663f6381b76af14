namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application executable cd image.
/// </summary>
public class ApplicationExecutableCdImageModelCreate
{
    public string CheckExitCode { get; set; }

    public int DeviceId { get; set; }

    public int MountOptions { get; set; }

    public string Path { get; set; }
}
