/*
 * Reply to a notification setup call: success flag and optional message text.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsSetupNotificationResponse
{
    public bool Success { get; set; }
    public string? Messsage { get; set; }
}
