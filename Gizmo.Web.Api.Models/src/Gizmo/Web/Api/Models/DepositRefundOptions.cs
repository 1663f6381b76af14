namespace Gizmo.Web.Api.Models;

public class DepositRefundOptions
{
    /// <summary>
    /// Amount and RefundMethodId are nullable, so callers may leave either unset.
    /// </summary>
    public decimal? Amount { get; set; }

    public bool ReceiptOverride { get; set; }

    public int? RefundMethodId { get; set; }
}
