/*
 * Request with no payload beyond a device filter, timeout and licensing key; the filter cannot be
 * replaced after construction, though its own properties stay settable.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class GetWeightRequest : IKkmRequest
{
    public GetWeightRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public GetWeightRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
