/*
 * Holds an OPay notification: its type, payload and a SHA-512 value sent alongside.
 */
namespace Gizmo.PaymentProviders.Models.OPay;

public class OPayNotificationResponse
{
    public string Type { get; set; } = string.Empty;
    public OPayNotificationPayload Payload { get; set; } = new();
    public string Sha512 { get; set; } = string.Empty;
}
