/*
 * Settlement request that carries only a device number and InnKkm.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class SettlementRequest : CommandRequest
    {
        public override string Command { get; set; } = "Settlement";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
    }
}
