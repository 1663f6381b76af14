/*
 * Request with only a device filter, timeout and licensing key; the parameterless constructor
 * supplies an empty filter instead of null.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class PrintOpenCashDrawerRequest : IKkmRequest
{
    public PrintOpenCashDrawerRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public PrintOpenCashDrawerRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    public int Timeout { get; set; }

    public string? KeySubLicensing { get; set; }
}
