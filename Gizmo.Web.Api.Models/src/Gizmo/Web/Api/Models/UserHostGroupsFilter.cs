using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user host groups list.
/// </summary>
[MessagePackObject(true)]
public class UserHostGroupsFilter : IModelFilter<UserHostGroupModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
