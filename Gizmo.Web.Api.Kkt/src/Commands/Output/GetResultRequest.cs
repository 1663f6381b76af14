/*
 * Request for a result. Its "GetRezult" spelling matches the Rezult property on GetResultResponse.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    using Gizmo.Web.Api.Kkt.Commands.Output.Common;

    internal sealed class GetResultRequest : CommandRequest
    {
        public override string Command { get; set; } = "GetRezult";
    }
}
