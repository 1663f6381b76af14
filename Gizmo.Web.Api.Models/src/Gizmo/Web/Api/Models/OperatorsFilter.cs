namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the operators list.
/// </summary>
public class OperatorsFilter : IModelFilter<OperatorModel>
{
    public bool? IsDeleted { get; set; }

    public bool? IsDisabled { get; set; }

    public ModelFilterPagination Pagination { get; set; }

    public string Username { get; set; }
}
