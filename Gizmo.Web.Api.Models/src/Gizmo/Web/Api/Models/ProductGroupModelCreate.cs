using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a product group.
/// </summary>
public class ProductGroupModelCreate : IProductGroupModel
{
    public int DisplayOrder { get; set; }

    public string Name { get; set; }

    public int SortOption { get; set; }
}
