/*
 * Outgoing "Calibrate" command payload carrying a device number and a decimal TareWeight value.
 */
using Gizmo.Web.Api.Kkt.Commands.Output.Common;

namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CalibrateRequest : CommandRequest
{
    public override string Command { get; set; } = "Calibrate";
    public int NumDevice { get; set; }
    public decimal TareWeight { get; set; }
}
