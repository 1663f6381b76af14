using Gizmo.PaymentProviders;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Both members are enums from Gizmo.PaymentProviders.
/// </summary>
public class TaxOptions
{
    public AdvancePaymentTypes DepositAdvancePaymentType { get; set; }

    public VatRates DepositVATRate { get; set; }
}
