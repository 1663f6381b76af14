/*
 * Check-notification reply: success flag, optional message, and the settings Model, null when
 * absent.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsCheckNotificationResponse
{
    public CloudPaymentsCheckNotificationModelResponse? Model { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}
