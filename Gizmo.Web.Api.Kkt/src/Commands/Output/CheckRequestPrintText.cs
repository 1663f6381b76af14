/*
 * A check line item of text, with numeric font and intensity codes.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckRequestPrintText
{
    public int Font { get; set; }
    public int Intensity { get; set; }
    public string Text { get; set; } = string.Empty;
}
