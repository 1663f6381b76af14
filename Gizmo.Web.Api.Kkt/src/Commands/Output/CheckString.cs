/*
 * One check line with four optional slots: image, text, barcode and register entry. Any slot that
 * is not assigned stays null.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckString
{
    public CheckRequestPrintImage? PrintImage { get; set; }
    public CheckRequestPrintText? PrintText { get; set; }
    public CheckRequestBarcode? BarCode { get; set; }
    public CheckStringRegister? Register { get; set; }
}
