using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an asset type.
/// </summary>
public class AssetTypeModelUpdate : IModelIntIdentifier, IAssetTypeModel
{
    public string Description { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
