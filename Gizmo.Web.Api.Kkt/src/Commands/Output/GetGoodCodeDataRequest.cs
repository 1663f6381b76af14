/*
 * Product-code lookup request with no device fields. BarCode is nullable and defaults to null.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetGoodCodeDataRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetGoodCodeData";
        public string? BarCode { get; set; }
    }
}
