namespace Gizmo.Web.Api.Models;

/// <summary>
/// Image is raw bytes; this type declares no format and no size limit.
/// </summary>
public class ApplicationExecutableModelImage
{
    public byte[] Image { get; set; }
}
