/*
 * Request carrying RRN, card number, receipt number and authorization code strings plus an amount,
 * together with the device filter, timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class TransactionDetailsRequest : IKkmRequest
{
    public TransactionDetailsRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public TransactionDetailsRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    /// <summary>
    /// These strings default to empty and Amount to 0, so unset fields are never null.
    /// </summary>
    public string RrnCode { get; set; } = string.Empty;

    public string CardNumber { get; set; } = string.Empty;

    public string ReceiptNumber { get; set; } = string.Empty;

    public string AuthorizationCode { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
