/*
 * A barcode line item of a check, holding a numeric type code and the barcode text.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckRequestBarcode
{
    public int BarcodeType { get; set; }
    public string Barcode { get; set; } = string.Empty;
}
