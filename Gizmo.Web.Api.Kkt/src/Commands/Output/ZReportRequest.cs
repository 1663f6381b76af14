/*
 * Z report request with the same three fields as XReportRequest; only its command literal differs.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class ZReportRequest : CommandRequest
    {
        public override string Command { get; set; } = "ZReport";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
    }
}
