using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an asset.
/// </summary>
public class AssetModelCreate : IAssetModel
{
    public int AssetTypeId { get; set; }

    public string Barcode { get; set; }

    /// <summary>
    /// IsEnabled defaults to false, so a body that omits it sends a disabled asset.
    /// </summary>
    public bool IsEnabled { get; set; }

    public string Number { get; set; }

    public string SerialNumber { get; set; }

    public string SmartCardUid { get; set; }

    public string Tag { get; set; }
}
