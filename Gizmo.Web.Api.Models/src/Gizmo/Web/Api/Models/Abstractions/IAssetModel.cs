namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the asset model and its create and update models share.
/// </summary>
public interface IAssetModel
{
    int AssetTypeId { get; set; }

    string Barcode { get; set; }

    bool IsEnabled { get; set; }

    string Number { get; set; }

    string SerialNumber { get; set; }

    string SmartCardUid { get; set; }

    string Tag { get; set; }
}
