/*
 * Subscription creation reply: success flag, optional message and the created subscription in
 * Model.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsCreateSubscriptionResponse
{
    public CloudPaymentsCreateSubscriptionModelResponse? Model { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}
