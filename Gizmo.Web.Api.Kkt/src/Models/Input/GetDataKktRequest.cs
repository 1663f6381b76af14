/*
 * Device-addressed request with only a filter, timeout and licensing key; the parameterless
 * constructor supplies an empty filter, so DeviceFilter is null only if null is passed in.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class GetDataKktRequest : IKkmRequest
{
    public GetDataKktRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public GetDataKktRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
