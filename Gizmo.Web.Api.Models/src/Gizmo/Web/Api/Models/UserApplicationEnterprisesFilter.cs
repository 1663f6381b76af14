namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user application enterprises list.
/// </summary>
public class UserApplicationEnterprisesFilter : IModelFilter<UserApplicationEnterpriseModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
