/*
 * Check-data request. FiscalNumber picks the check and NumberCopies sets how many copies, and both
 * default to 0 unless set.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetDataCheckRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetDataCheck";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
        public int FiscalNumber { get; set; }
        public int NumberCopies { get; set; }
    }
}
