/*
 * Terminal slip print request that carries a device number and InnKkm.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class PrintSlipOnTerminalRequest : CommandRequest
    {
        public override string Command { get; set; } = "PrintSlipOnTerminal";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
    }
}
