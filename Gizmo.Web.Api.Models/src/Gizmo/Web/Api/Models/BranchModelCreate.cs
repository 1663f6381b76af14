namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a branch.
/// </summary>
public class BranchModelCreate
{
}
