/*
 * Request holding only the device filter, timeout and licensing key; DeviceFilter has no setter,
 * so changing the filter means building a new request.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class ZReportRequest : IKkmRequest
{
    public ZReportRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public ZReportRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
