/*
 * Weight request that carries only a device number, which defaults to 0.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetWeightRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetWeight";
        public int NumDevice { get; set; }
    }
}
