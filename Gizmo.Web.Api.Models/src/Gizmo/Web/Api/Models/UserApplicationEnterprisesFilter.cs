using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user application enterprises list.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationEnterprisesFilter : IModelFilter<UserApplicationEnterpriseModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
