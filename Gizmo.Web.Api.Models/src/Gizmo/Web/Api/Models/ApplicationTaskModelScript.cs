namespace Gizmo.Web.Api.Models;

/// <summary>
/// Script task: runs the script data.
/// </summary>
public class ApplicationTaskModelScript
{
    public string Data { get; set; }

    public bool Wait { get; set; }

    public bool NoWindow { get; set; }
}
