/*
 * Bundles a receipt generation status with the receipts produced, through three factory methods.
 * The status-only overload delegates to the status-and-list overload, which replaces a null list
 * with an empty sequence. So Receipts is never null when built through these factories. The
 * single-receipt overload rejects null, wraps the receipt in a one-item list and marks the result
 * with the Sucess status.
 */
using Gizmo.PointOfService.Models;

namespace Gizmo.Server.Models;

public sealed class ReceiptGenerateResult
{
    public ReceiptGenerateState Status { get; set; }

    public IEnumerable<POSReceiptBase> Receipts { get; set; } = Enumerable.Empty<POSReceipt>();

    public static ReceiptGenerateResult Create(ReceiptGenerateState status)
    {
        return Create(status, null);
    }

    public static ReceiptGenerateResult Create(ReceiptGenerateState status, IEnumerable<POSReceiptBase> receipts)
    {
        receipts ??= Enumerable.Empty<POSReceipt>();
        var receiptGenerateResult = new ReceiptGenerateResult {Status = status, Receipts = receipts};

        return receiptGenerateResult;
    }

    public static ReceiptGenerateResult Create(POSReceiptBase receipt)
    {
        if (receipt is null)
            throw new ArgumentNullException(nameof(receipt));

        var receipts = new List<POSReceiptBase> { receipt };

        var receiptGenerateResult = new ReceiptGenerateResult {Status = ReceiptGenerateState.Sucess, Receipts = receipts};

        return receiptGenerateResult;
    }
}
