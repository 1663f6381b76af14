namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a branch.
/// </summary>
public class BranchModelUpdate
{
}
