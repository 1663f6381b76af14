using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a product group.
/// </summary>
public class ProductGroupModelUpdate : IModelIntIdentifier, IProductGroupModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public int SortOption { get; set; }
}
