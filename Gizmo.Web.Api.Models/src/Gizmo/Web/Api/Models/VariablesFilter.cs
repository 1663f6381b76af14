namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the variables list.
/// </summary>
public class VariablesFilter : IModelFilter<VariableModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
