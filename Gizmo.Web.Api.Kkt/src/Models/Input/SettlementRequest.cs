/*
 * Request made of the device filter, timeout and licensing key only; passing a filter to the
 * constructor shares that instance rather than copying it.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class SettlementRequest : IKkmRequest
{
    public SettlementRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public SettlementRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
