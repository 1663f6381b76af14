namespace Gizmo.Web.Api.Models;

public class HostModelComputer
{
    /// <summary>
    /// Both values are plain strings; no address or name format is checked here.
    /// </summary>
    public string MacAddress { get; set; }

    public string WindowsName { get; set; }
}
