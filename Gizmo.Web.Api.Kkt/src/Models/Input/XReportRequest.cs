/*
 * Request made of just the device filter, timeout and licensing key; the filter is set once by a
 * constructor and is empty by default.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class XReportRequest : IKkmRequest
{
    public XReportRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public XReportRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
