/*
 * Request with no fields of its own beyond the device filter, timeout and licensing key; the
 * parameterless constructor gives an empty DeviceFilter rather than null.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class OptionsCustomerDisplayRequest : IKkmRequest
{
    public OptionsCustomerDisplayRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public OptionsCustomerDisplayRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
