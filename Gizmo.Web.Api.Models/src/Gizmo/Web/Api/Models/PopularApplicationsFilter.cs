using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the popular applications list.
/// </summary>
[MessagePackObject(true)]
public class PopularApplicationsFilter
{
    public DateTime? DateFrom { get; set; }

    public int Limit { get; set; }

    public int? UserId { get; set; }
}
