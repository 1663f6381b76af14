namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the registers list.
/// </summary>
public class RegistersFilter : IModelFilter<RegisterModel>
{
    public bool? IsDeleted { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
