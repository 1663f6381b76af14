using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user applications list.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationsFilter : IModelFilter<UserApplicationModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
