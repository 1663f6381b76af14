namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the asset type model and its create and update models share.
/// </summary>
public interface IAssetTypeModel
{
    string Description { get; set; }

    string Name { get; set; }
}
