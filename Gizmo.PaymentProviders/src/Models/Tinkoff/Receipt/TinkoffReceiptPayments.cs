/*
 * Splits a Tinkoff receipt payment into five integer parts, one per payment kind.
 */
namespace Gizmo.PaymentProviders.Models.Tinkoff.Receipt;

public class TinkoffReceiptPayments
{
    public int Cash { get; set; }
    public int Electronic { get; set; }
    public int AdvancePayment { get; set; }
    public int Credit { get; set; }
    public int Provision { get; set; }
}
