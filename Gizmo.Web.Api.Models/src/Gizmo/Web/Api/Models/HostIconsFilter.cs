namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the host icons list.
/// </summary>
public class HostIconsFilter
{
}
