/*
 * Payment details returned by CloudPayments: ids, amount and currency, payer contacts, links and
 * culture, created and paid dates, and status.
 */
namespace Gizmo.PaymentProviders.Models.CloudPayments;

public class CloudPaymentsPaymentModelResponse
{
    public string? Id { get; set; }
    public int Number { get; set; }
    /// <summary>
    /// Amount is a double here, whereas the payment request sends a decimal.
    /// </summary>
    public double Amount { get; set; }
    public string? Currency { get; set; }
    public int CurrencyCode { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Description { get; set; }
    public bool RequireConfirmation { get; set; }
    public string? Url { get; set; }
    public string? CultureName { get; set; }
    /// <summary>
    /// Dates are kept as nullable strings, so an unpaid payment can leave PaymentDate null.
    /// </summary>
    public string? CreatedDate { get; set; }
    public string? CreatedDateIso { get; set; }
    public string? PaymentDate { get; set; }
    public string? PaymentDateIso { get; set; }
    public int StatusCode { get; set; }
    public string? Status { get; set; }
    public int InternalId { get; set; }
}
