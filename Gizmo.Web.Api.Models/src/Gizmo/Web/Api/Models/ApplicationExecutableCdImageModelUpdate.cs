namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application executable cd image.
/// </summary>
public class ApplicationExecutableCdImageModelUpdate
{
    public int ApplicationExecutableId { get; set; }

    public string CheckExitCode { get; set; }

    public int DeviceId { get; set; }

    public int Id { get; set; }

    public int MountOptions { get; set; }

    public string Path { get; set; }
}
