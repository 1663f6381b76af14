namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Barcode symbology of a printed barcode line.
/// </summary>
public enum BarcodeType
{
    EAN13 = 0,
    CODE39 = 1,
    CODE128 = 2,
    PDF417 = 3,
    QR = 4,
}
