namespace Gizmo.Web.Api.Models;

/// <summary>
/// A host icon as the web API returns it.
/// </summary>
public class HostIconModel
{
    public int Id { get; set; }

    public byte[] Image { get; set; }
}
