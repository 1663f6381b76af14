/*
 * Contract for ensuring a fiscal printer shift and printing a receipt to get a ReceiptPrintResult,
 * with throwExceptions defaulting to false.
 */
using Gizmo.Server.Models;
using Gizmo.PointOfService.Models;

namespace Gizmo.Server.Services;

public interface IFiscalPrinterService
{
    Task FiscalPrinterEnsureShiftAsync(CancellationToken cancellationToken = default);

    Task<ReceiptPrintResult> FiscalReceiptPrintAsync(POSReceiptBase receipt, bool throwExceptions = false, CancellationToken cancellationToken = default);

}
