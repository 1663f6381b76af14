namespace Gizmo.Web.Api.Models;

/// <summary>
/// Raw image bytes with no declared format, kept apart from the group model itself.
/// </summary>
public class ApplicationGroupModelImage
{
    public byte[] Image { get; set; }
}
