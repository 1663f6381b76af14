namespace Gizmo.Web.Api.Model;

public class HostCommand
{
    public HostCommandType CommandType { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until set.
    /// </summary>
    public Dictionary<string, string> Details { get; set; }
}
