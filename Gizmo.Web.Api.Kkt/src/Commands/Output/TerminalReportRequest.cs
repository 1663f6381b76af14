/*
 * Terminal report request. Detailed is false unless set, so the default request asks for the
 * non-detailed form.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class TerminalReportRequest : CommandRequest
    {
        public override string Command { get; set; } = "TerminalReport";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public bool Detailed { get; set; }
    }
}
