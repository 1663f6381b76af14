/*
 * Print request for the cash drawer that carries only a device number.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class PrintOpenCashDrawerRequest : CommandRequest
    {
        public override string Command { get; set; } = "PrintOpenCashDrawer";
        public int NumDevice { get; set; }
    }
}
