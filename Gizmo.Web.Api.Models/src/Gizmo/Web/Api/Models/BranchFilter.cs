namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the branch list.
/// </summary>
public class BranchFilter
{
}
