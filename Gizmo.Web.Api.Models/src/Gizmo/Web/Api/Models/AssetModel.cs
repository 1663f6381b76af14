using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An asset as the web API returns it.
/// </summary>
public class AssetModel : IWebApiModel
{
    public int AssetTypeId { get; set; }

    public string Barcode { get; set; }

    public int Id { get; set; }

    public bool IsEnabled { get; set; }

    public string Number { get; set; }

    public string SerialNumber { get; set; }

    public string SmartCardUid { get; set; }

    public string Tag { get; set; }
}
