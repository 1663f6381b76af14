namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user groups list.
/// </summary>
public class UserGroupsFilter : IModelFilter<UserGroupModel>
{
    public string GroupName { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
