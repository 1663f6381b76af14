/*
 * Request body naming which notification type to query, "Pay" unless set.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsCheckNotificationRequest
{
    public string Type { get; init; } = "Pay";
}
