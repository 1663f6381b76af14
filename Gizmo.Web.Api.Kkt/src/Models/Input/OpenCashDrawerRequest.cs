/*
 * Request carrying only the device filter, timeout and licensing key; the filter is fixed at
 * construction and is empty when the parameterless constructor is used.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class OpenCashDrawerRequest : IKkmRequest
{
    public OpenCashDrawerRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public OpenCashDrawerRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
