namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application enterprises list.
/// </summary>
public class ApplicationEnterprisesFilter : IModelFilter<ApplicationEnterpriseModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
