namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user product groups list.
/// </summary>
public class UserProductGroupsFilter : IModelFilter<UserProductGroupModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
