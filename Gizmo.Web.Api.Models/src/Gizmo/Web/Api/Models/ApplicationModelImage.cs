namespace Gizmo.Web.Api.Models;

/// <summary>
/// Image bytes travel apart from ApplicationModel; no format is declared here.
/// </summary>
public class ApplicationModelImage
{
    public byte[] Image { get; set; }
}
