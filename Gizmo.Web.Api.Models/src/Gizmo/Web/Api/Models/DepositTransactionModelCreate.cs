using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a deposit transaction.
/// </summary>
public class DepositTransactionModelCreate
{
    public decimal Amount { get; set; }

    public int? PaymentMethodId { get; set; }

    public bool ReceiptOverride { get; set; }

    public DepositTransactionType Type { get; set; }

    public int UserId { get; set; }
}
