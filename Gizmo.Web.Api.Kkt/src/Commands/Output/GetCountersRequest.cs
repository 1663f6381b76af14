/*
 * Counters request; the reply comes back as GetCountersResponse rows, selected by device number,
 * InnKkm and TaxVariant.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetCountersRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetCounters";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
    }
}
