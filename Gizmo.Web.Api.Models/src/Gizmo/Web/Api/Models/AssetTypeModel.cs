using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An asset type as the web API returns it.
/// </summary>
public class AssetTypeModel : IWebApiModel
{
    public string Description { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
