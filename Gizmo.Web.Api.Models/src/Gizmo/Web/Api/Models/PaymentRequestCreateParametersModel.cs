using Gizmo.PaymentProviders;

namespace Gizmo.Web.Api.Models;

public class PaymentRequestCreateParametersModel
{
    public AdvancePaymentTypes? AdvancePaymentType { get; set; }

    /// <summary>
    /// A plain decimal. The currency travels separately as a string.
    /// </summary>
    public decimal Amount { get; set; }

    public string BusinessVATNumber { get; set; }

    public string BusinessWebSite { get; set; }

    public string CancelUrl { get; set; }

    public string Currency { get; set; }

    public string CustomerEmail { get; set; }

    public string Description { get; set; }

    public bool IsService { get; set; }

    public bool OnlineReceipt { get; set; }

    /// <summary>
    /// Guid of the payment intent. It reads Guid.Empty when not set.
    /// </summary>
    public Guid PaymentIntent { get; set; }

    public string SuccessUrl { get; set; }

    /// <summary>
    /// TaxSystem, VatRate and AdvancePaymentType are nullable, so a request may omit any of them.
    /// </summary>
    public TaxSystems? TaxSystem { get; set; }

    public VatRates? VatRate { get; set; }

    /// <summary>
    /// Passed on to the payment provider; empty unless the caller adds entries.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
}
