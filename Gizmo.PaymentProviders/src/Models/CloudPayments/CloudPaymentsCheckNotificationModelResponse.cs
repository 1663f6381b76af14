/*
 * Notification settings inside a check-notification reply: enabled flag, target address, HTTP
 * method, encoding and format.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsCheckNotificationModelResponse
{
    public bool IsEnabled { get; set; }
    public string? Address { get; set; }
    public string? HttpMethod { get; set; }
    public string? Encoding { get; set; }
    public string? Format { get; set; }
}
