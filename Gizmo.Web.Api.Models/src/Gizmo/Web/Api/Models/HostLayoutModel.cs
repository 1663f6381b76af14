namespace Gizmo.Web.Api.Models;

/// <summary>
/// A host layout as the web API returns it.
/// </summary>
public class HostLayoutModel
{
    public int Height { get; set; }

    public int HostId { get; set; }

    public int HostLayoutGroupId { get; set; }

    public int Id { get; set; }

    public bool IsHidden { get; set; }

    public int Width { get; set; }

    public int X { get; set; }

    public int Y { get; set; }
}
