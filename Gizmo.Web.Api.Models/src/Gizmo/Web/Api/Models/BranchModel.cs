namespace Gizmo.Web.Api.Models;

/// <summary>
/// A branch as the web API returns it.
/// </summary>
public class BranchModel
{
    public int Id { get; set; }

    public string Name { get; set; }
}
