/*
 * Subscription returned after creation: identifiers, payer, amount and currency, schedule
 * (interval, period, maximum periods), status, success and failure counters, and the last and next
 * charge dates.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsCreateSubscriptionModelResponse
{
    public string? Id { get; set; }
    public string? AccountId { get; set; }
    public string? Description { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Amount is an int here, while a one-off payment request carries a decimal amount.
    /// </summary>
    public int Amount { get; set; }
    public int CurrencyCode { get; set; }
    public string? Currency { get; set; }
    public bool RequireConfirmation { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime StartDateIso { get; set; }
    public int IntervalCode { get; set; }
    public string? Interval { get; set; }
    public int Period { get; set; }
    public int MaxPeriods { get; set; }
    public string? CultureName { get; set; }
    public int StatusCode { get; set; }
    public string? Status { get; set; }
    public int SuccessfulTransactionsNumber { get; set; }
    public int FailedTransactionsNumber { get; set; }
    /// <summary>
    /// Kept as nullable strings, unlike the start and next transaction dates, so a subscription
    /// with no charge yet can leave them null.
    /// </summary>
    public string? LastTransactionDate { get; set; }
    public string? LastTransactionDateIso { get; set; }
    public DateTime NextTransactionDate { get; set; }
    public DateTime NextTransactionDateIso { get; set; }
    public string? Receipt { get; set; }
    public string? FailoverSchemeId { get; set; }
}
