using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;

namespace Gizmo.PointOfService
{
    /// <summary>
    /// A fiscal printer: shifts, receipts, cash operations and reports.
    /// </summary>
    public interface IPOSFiscalPrinter
    {
        Task ConnectAsync(CancellationToken ct = default);

        Task ConnectAsync(FiscalPrinterCashier cashier, CancellationToken ct = default);

        /// <summary>
        /// Connects to the given device; a printer that drives a single device ignores the number.
        /// </summary>
        Task ConnectAsync(FiscalPrinterCashier cashier, int deviceNumber, CancellationToken ct) => ConnectAsync(cashier, ct);

        /// <summary>
        /// Connects to the given device with the current cashier; a printer that drives a single
        /// device ignores the number.
        /// </summary>
        Task ConnectAsync(int deviceNumber, CancellationToken ct) => ConnectAsync(ct);

        Task DisconnectAsync();

        Task<bool> IsConnected();

        Task<FiscalPrinterReceiptResult> OpenShiftAsync(CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> CloseShiftAsync(CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> DepositAsync(POSDepositReceipt receipt, CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> PrintReceiptAsync(POSReceipt receipt, CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> PrintTransactionReceiptAsync(POSTransactionReceipt receipt, CancellationToken ct = default);

        Task<FiscalPrinterReceiptResult> PrintReceiptCorrectionAsync(FiscalPrinterReceiptCorrectionTypes correctionType, FiscalPrinterReceiptCorrectionData correctionData, CancellationToken ct = default);

        Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken ct = default);

        Task PrintXReportAsync(CancellationToken ct = default);

        Task<FiscalPrinterStatusInfo> GetPrinterStatus();

        Task<decimal> GetCashInRegisterAsync();

        Task CancelReceiptAsync();
    }
}
