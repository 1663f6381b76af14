/*
 * Line-length request that carries the device number, InnKkm and TaxVariant. The reply type
 * declares no fields of its own.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetLineLengthRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetLineLength";
        public int NumDevice { get; set; }
        public string InnKkm { get; set; } = string.Empty;
        public string TaxVariant { get; set; } = string.Empty;
    }
}
