/*
 * Reply to GetRezult whose Rezult is an unparsed JsonElement, null by default, for callers to
 * inspect by ValueKind.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    using System.Text.Json;
    using Gizmo.Web.Api.Kkt.Commands.Input.Common;

    internal sealed class GetResultResponse : CommandResponse
    {
        public JsonElement? Rezult { get; set; }
    }
}
