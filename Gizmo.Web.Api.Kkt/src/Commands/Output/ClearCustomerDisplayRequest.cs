/*
 * Outgoing "ClearCustomerDisplay" command payload that names only the target device number.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class ClearCustomerDisplayRequest : CommandRequest
{
    public override string Command { get; set; } = "ClearCustomerDisplay";
    public int NumDevice { get; set; }
}
