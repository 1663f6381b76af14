/*
 * Body for creating a recurring subscription from a card token; currency defaults to "RUB" and
 * interval to "Month", and StartDate is passed as a string.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsCreateSubscriptionRequest
{
    public string? Token { get; init; }
    /// <summary>
    /// AccountId, Email and Amount have setters, so they can be changed after construction, unlike
    /// the init-only fields.
    /// </summary>
    public string? AccountId { get; set; }
    public string? Description { get; init; }
    public string? Email { get; set; }
    public int Amount { get; set; }
    public string Currency { get; init; } = "RUB";
    public bool RequireConfirmation { get; init; }
    public string? StartDate { get; init; }
    public string Interval { get; init; } = "Month";
    public int Period { get; init; }
}
