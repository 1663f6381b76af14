namespace Gizmo.Web.Api.Models;

/// <summary>
/// Declares no members, so implementing it requires nothing of a type.
/// </summary>
public interface IHostGroupsController
{
}
