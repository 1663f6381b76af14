namespace Gizmo.Web.Api.Models;

public class HostModelEndpoint
{
    /// <summary>
    /// MaximumUsers is a plain int; no range is checked in this type.
    /// </summary>
    public int MaximumUsers { get; set; }
}
