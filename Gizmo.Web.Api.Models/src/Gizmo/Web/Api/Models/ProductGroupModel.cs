using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A product group as the web API returns it.
/// </summary>
public class ProductGroupModel : IWebApiModel
{
    public int DisplayOrder { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public int SortOption { get; set; }
}
