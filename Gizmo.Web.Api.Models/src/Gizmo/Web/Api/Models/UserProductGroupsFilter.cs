using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user product groups list.
/// </summary>
[MessagePackObject(true)]
public class UserProductGroupsFilter : IModelFilter<UserProductGroupModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
