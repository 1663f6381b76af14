/*
 * Barcode data for a register entry; both of its boolean flags default to true.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckStringRegisterGoodCodeData
{
    public string BarCode { get; set; } = string.Empty;
    public bool ContainsSerialNumber { get; set; } = true;
    public bool AcceptOnBad { get; set; } = true;
}
