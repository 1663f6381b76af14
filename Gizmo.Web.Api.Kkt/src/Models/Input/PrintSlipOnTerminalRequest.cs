/*
 * Request carrying only the device filter, timeout and licensing key; DeviceFilter is assigned
 * once in a constructor, an empty one when none is given.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class PrintSlipOnTerminalRequest : IKkmRequest
{
    public PrintSlipOnTerminalRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public PrintSlipOnTerminalRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
