namespace Gizmo.Web.Api.Models;

/// <summary>
/// An active shift as the web API returns it.
/// </summary>
public class ActiveShiftModel
{
    public int BranchId { get; set; }

    public int Id { get; set; }

    public int RegisterId { get; set; }
}
