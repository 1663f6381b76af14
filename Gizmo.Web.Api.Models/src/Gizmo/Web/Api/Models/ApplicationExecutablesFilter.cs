namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application executables list.
/// </summary>
public class ApplicationExecutablesFilter
{
    public int? ApplicationId { get; set; }

    public string ExecutableCaption { get; set; }
}
