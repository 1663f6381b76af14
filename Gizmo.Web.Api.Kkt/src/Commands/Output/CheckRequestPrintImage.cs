/*
 * A check line item that holds an image as a string, empty by default.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckRequestPrintImage
{
    public string Image { get; set; } = string.Empty;
}
