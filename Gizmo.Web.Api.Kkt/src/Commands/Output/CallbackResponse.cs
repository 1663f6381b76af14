/*
 * A class with no members, so its instances carry no data.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CallbackResponse
{
}
