/*
 * Request with only a device filter, timeout and licensing key; the filter is read-only after
 * construction and defaults to an empty instance.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class PrintLineLengthRequest : IKkmRequest
{
    public PrintLineLengthRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public PrintLineLengthRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
