/*
 * Pairs a receipt with an optional fiscal printer result. Both constructors reject a null receipt.
 * The two-argument constructor also requires a printer result, while the receipt-only one leaves
 * PrintResult null. IsFailed can only be set in an object initializer.
 */
using Gizmo.PointOfService.Models;

namespace Gizmo.Server.Models;

public sealed class ReceiptPrintResult
{
    public POSReceiptBase Receipt { get; init; }

    public FiscalPrinterReceiptResult PrintResult { get; init; }

    public bool IsFailed { get; init; }

    public ReceiptPrintResult(POSReceiptBase receipt)
    {
        Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
    }

    public ReceiptPrintResult(FiscalPrinterReceiptResult printerResult, POSReceiptBase receipt)
    {
        PrintResult = printerResult ?? throw new ArgumentNullException(nameof(printerResult));
        Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
    }
}
