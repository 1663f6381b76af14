/*
 * Request naming a device and a UniversalId string, with timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class ReturnPaymentByPaymentCardRequest : IKkmRequest
{
    public ReturnPaymentByPaymentCardRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public ReturnPaymentByPaymentCardRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <summary>
    /// Defaults to empty rather than null, and it is the only field here beyond the shared ones.
    /// </summary>
    public string UniversalId { get; set; } = string.Empty;

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
