/*
 * Line-length print request that carries only a device number.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class PrintLineLengthRequest : CommandRequest
    {
        public override string Command { get; set; } = "PrintLineLength";
        public int NumDevice { get; set; }
    }
}
