namespace Gizmo.Web.Api.Models;

/// <summary>
/// Junction task: links a source directory to a destination directory.
/// </summary>
public class ApplicationTaskModelJunction
{
    public string SourceDirectory { get; set; }

    public string DestinationDirectory { get; set; }

    public bool DeleteDestination { get; set; }
}
