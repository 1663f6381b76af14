namespace Gizmo.Web.Api.Models;

/// <summary>
/// A shift end as the web API returns it.
/// </summary>
public class ShiftEndModel
{
    public List<ShiftCountModel> Counts { get; set; }
}
