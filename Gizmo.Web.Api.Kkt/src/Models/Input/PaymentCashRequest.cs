/*
 * Request carrying a decimal Amount, defaulting to 0, and the cashier's name and VAT number, both
 * empty by default, alongside the device filter, timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class PaymentCashRequest : IKkmRequest
{
    public PaymentCashRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public PaymentCashRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    public decimal Amount { get; set; }

    public string CashierName { get; set; } = string.Empty;

    public string CashierVatIn { get; set; } = string.Empty;

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
