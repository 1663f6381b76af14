using System.Globalization;

namespace Gizmo.PaymentProviders.Models.OPay;

/// <summary>
/// Transaction data of an OPay notification; amounts are in minor units.
/// </summary>
public class OPayNotificationPayload
{
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public bool Refunded { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
    public string? Token { get; set; }
    public string TransactionId { get; set; } = string.Empty;

    /// <summary>
    /// Gets the timestamp as UTC time, or null when it cannot be read.
    /// </summary>
    public DateTime? GetTimestamp()
        => DateTime.TryParse(Timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time) ? time : null;
}
