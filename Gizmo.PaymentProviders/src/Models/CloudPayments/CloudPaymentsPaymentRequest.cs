/*
 * Payment creation body: amount, payer contacts, notification switches and redirect URLs; currency
 * and culture default to "RUB" and "ru-RU", and all properties are init-only, fixed at
 * construction.
 */
using System.Text.Json;

namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsPaymentRequest
{
    public decimal Amount { get; init; }

    public string Currency { get; init; } = "RUB";

    public string CultureName { get; init; } = "ru-RU";

    public string? Description { get; init; }

    public string? Email { get; init; }

    public bool SendEmail { get; init; }

    public bool RequireConfirmation { get; init; }

    public string? InvoiceId { get; init; }

    public string? AccountId { get; init; }

    public string? OfferUri { get; init; }

    public string? Phone { get; init; }

    public bool SendSms { get; init; }

    public bool SendViber { get; init; }

    public string? SubscriptionBehavior { get; init; }

    public string? SuccessRedirectUrl { get; init; }

    public string? FailRedirectUrl { get; init; }

    /// <summary>
    /// Extra data is a plain string, so any structure must be serialized into it beforehand.
    /// </summary>
    public string? JsonData { get; init; }
}
