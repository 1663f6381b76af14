/*
 * Payment creation reply: success flag, optional message and payment details in Model.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsPaymentResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public CloudPaymentsPaymentModelResponse? Model { get; set; }
}
