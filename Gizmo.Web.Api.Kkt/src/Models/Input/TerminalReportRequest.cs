/*
 * Request with a device filter, timeout, licensing key and an IsDetailed flag that is false unless
 * set; the filter is fixed at construction.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class TerminalReportRequest : IKkmRequest
{
    public TerminalReportRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public TerminalReportRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    public bool IsDetailed { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
