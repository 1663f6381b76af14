/*
 * Body for registering a notification; apart from Address, every field has a default: type Pay,
 * enabled, POST, UTF8, CloudPayments format.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsSetupNotificationRequest
{
    public string? Address { get; init; }
    public string Type { get; init; } = "Pay";
    public bool IsEnabled { get; init; } = true;
    public string HttpMethod { get; init; } = "POST";
    public string Encoding { get; init; } = "UTF8";
    public string Format { get; init; } = "CloudPayments";
}
