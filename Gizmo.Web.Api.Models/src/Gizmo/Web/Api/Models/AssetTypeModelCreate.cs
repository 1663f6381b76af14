using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an asset type.
/// </summary>
public class AssetTypeModelCreate : IAssetTypeModel
{
    public string Description { get; set; }

    public string Name { get; set; }
}
