namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the opeator branch list.
/// </summary>
public class OpeatorBranchFilter
{
}
