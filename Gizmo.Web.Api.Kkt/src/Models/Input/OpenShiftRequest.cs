/*
 * Request adding cashier name and VAT number, a DeviceId string and a NotPrintCheck flag to the
 * usual filter, timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class OpenShiftRequest : IKkmRequest
{
    public OpenShiftRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public OpenShiftRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <summary>
    /// A free-form string kept apart from DeviceFilter.DeviceNumber; neither is derived from the
    /// other here.
    /// </summary>
    public string DeviceId { get; set; } = string.Empty;

    public string CashierName { get; set; } = string.Empty;

    public string CashierVatIn { get; set; } = string.Empty;

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public bool NotPrintCheck { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
