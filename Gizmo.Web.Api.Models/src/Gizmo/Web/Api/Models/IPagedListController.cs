namespace Gizmo.Web.Api.Models;

/// <summary>
/// Neither type parameter is constrained, and no members are declared at all.
/// </summary>
public interface IPagedListController<T1,T2>
{
}
