namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the attributes list.
/// </summary>
public class AttributesFilter : IModelFilter<AttributeModel>
{
    public string AttributeName { get; set; }

    public ModelFilterPagination Pagination { get; set; }
}
