namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the operator register list.
/// </summary>
public class OperatorRegisterFilter : IModelFilter<RegisterModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
