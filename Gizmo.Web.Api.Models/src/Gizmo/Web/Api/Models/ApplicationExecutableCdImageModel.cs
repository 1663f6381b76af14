namespace Gizmo.Web.Api.Models;

/// <summary>
/// Not an IWebApiModel and carries no ApplicationExecutableId, unlike its update model.
/// </summary>
public class ApplicationExecutableCdImageModel
{
    public string CheckExitCode { get; set; }

    public int DeviceId { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public int MountOptions { get; set; }

    public string Path { get; set; }
}
