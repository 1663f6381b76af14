/*
 * Request pairing a BarCode string, empty by default, with a device filter, timeout and licensing
 * key; the filter is either supplied or created empty by the parameterless constructor.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class GetGoodCodeDataRequest : IKkmRequest
{
    public string BarCode { get; set; } = string.Empty;

    public GetGoodCodeDataRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public GetGoodCodeDataRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
