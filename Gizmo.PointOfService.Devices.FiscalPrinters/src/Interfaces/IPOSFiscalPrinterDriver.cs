using System.Threading;
using System.Threading.Tasks;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;

namespace Gizmo.PointOfService.Devices.Interfaces
{
    /// <summary>
    /// A fiscal register's driver as OFDFiscalPrinter uses it: one call per step of a document.
    /// </summary>
    public interface IPOSFiscalPrinterDriver
    {
        /// <summary>
        /// Only connect, shift, cash, open-receipt, close-receipt, report, copy and correction
        /// calls take a cancellation token; position, payment, cancel and status calls cannot be
        /// cancelled through this interface.
        /// </summary>
        Task ConnectAsync(FiscalPrinterCashier cashier, CancellationToken cancellationToken = default);
        Task DisconnectAsync();
        Task<bool> GetConnectionState();
        Task SetCashierAsync(FiscalPrinterCashier cashier);
        Task<FiscalPrinterShiftStatus> GetShiftStatusAsync();
        /// <summary>
        /// Shift, cash-in, cash-out and receipt-closing calls return a FiscalPrinterReceiptResult;
        /// the steps inside a receipt return none.
        /// </summary>
        Task<FiscalPrinterReceiptResult> OpenShiftAsync(CancellationToken cancellationToken = default);
        Task<FiscalPrinterReceiptResult> CloseShiftAsync(CancellationToken cancellationToken = default);
        Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken cancellationToken = default);
        Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken cancellationToken = default);
        Task OpenReceiptAsync(FiscalPrinterOpenReceiptData openReceiptData, CancellationToken cancellationToken = default);
        /// <summary>
        /// The tax system type is passed again with every position line, not once per receipt.
        /// </summary>
        Task PrintReceiptPositionLineAsync(POSReceiptItemEntry positionLine, FiscalPrinterTaxSystemTypes taxSyemType);
        Task PrintReceiptPositionLineWithMarksAsync(POSReceiptItemEntry positionLine, FiscalPrinterTaxSystemTypes taxSyemType);
        Task ReceiptPaymentAsync(decimal amountPaid, FiscalPrinterPaymentMethods paymentMethod);
        Task<FiscalPrinterReceiptResult> CloseReceiptAsync(decimal totalSum, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes no token.
        /// </summary>
        Task CancelReceiptAsync();
        Task<decimal> GetCashAmountInCashRegistryAsync();
        Task<FiscalPrinterStatusInfo> GetPrinterStatusAsync();
        Task PrintReportAsync(FilscalPrinterReportTypes reportType, CancellationToken cancellationToken = default);
        Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken cancellationToken = default);
        /// <summary>
        /// When no tax system type is given it is the enum's zero value.
        /// </summary>
        Task OpenReceiptCorrectionAsync(FiscalPrinterReceiptCorrectionTypes receiptCorrectionType, FiscalPrinterReceiptCorrectionData correctionData,
            FiscalPrinterTaxSystemTypes taxSystemType = default, CancellationToken cancellationToken = default);
    }
}
