/*
 * Request naming a device and a decimal Amount, plus timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class PayByPaymentCardRequest : IKkmRequest
{
    public PayByPaymentCardRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public PayByPaymentCardRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <summary>
    /// Defaults to 0 when not set; being decimal, fractional amounts such as 10.50 are held
    /// exactly.
    /// </summary>
    public decimal Amount { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
