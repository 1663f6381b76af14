using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the popular executables list.
/// </summary>
[MessagePackObject(true)]
public class PopularExecutablesFilter
{
    public DateTime? DateFrom { get; set; }

    public int Limit { get; set; }

    public int? UserId { get; set; }
}
