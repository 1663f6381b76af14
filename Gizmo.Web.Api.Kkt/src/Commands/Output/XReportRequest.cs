/*
 * X report request that carries the device number, InnKkm and TaxVariant.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class XReportRequest : CommandRequest
    {
        public override string Command { get; set; } = "XReport";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
    }
}
