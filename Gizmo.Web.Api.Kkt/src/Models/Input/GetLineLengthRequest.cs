/*
 * Request carrying just a device filter, timeout and licensing key; DeviceFilter is read-only,
 * fixed at construction, and defaults to an empty filter.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class GetLineLengthRequest : IKkmRequest
{
    public GetLineLengthRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public GetLineLengthRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
