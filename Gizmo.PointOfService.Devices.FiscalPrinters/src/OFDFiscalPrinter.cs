/*
 * Exposes one fiscal printer API on top of an IPOSFiscalPrinterDriver, choosing the Atol or Shtrih
 * driver from the service provider the first time ConnectAsync runs and keeping it in _driver for
 * later calls. Every operation has to follow a connect, because _driver stays null until then and
 * each path checks it through CheckDriverInit. Receipt, deposit and cash methods first check their
 * input locally and raise FiscalPrinterException in the configured language. They then call the
 * driver in a fixed order: open, print lines, register payments, close. When the driver throws
 * FiscalPrinterDriverException inside those methods, the open receipt is cancelled before the
 * exception is thrown again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.PointOfService.Devices.Interfaces;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    /// <summary>
    /// Фискальный регистратор. Реализует работу с ККТ проводя универсальные операции.
    /// </summary>
    public class OFDFiscalPrinter
        : BaseFiscalPrinter, IPOSFiscalPrinter
    {
        /// <summary>
        /// One static cashier shared by all instances, used when ConnectAsync is called without a
        /// cashier or with a null one.
        /// </summary>
        private static readonly FiscalPrinterCashier DEFAULT_CASHIER = new FiscalPrinterCashier { Name = "Сменный Кассир" };

        /// <summary>
        /// Null until the first ConnectAsync resolves a driver; after that the same driver object
        /// serves every call, including later connects with a different cashier.
        /// </summary>
        private IPOSFiscalPrinterDriver _driver = null;
        private readonly OFDFiscalPrinters _fiscalPrinter;
        /// <summary>
        /// Passed into every FiscalPrinterException so that all error texts come out in one
        /// language.
        /// </summary>
        private readonly FiscalPrinterExceptionLangs _exceptionLang;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger _logger;

        /// <summary>
        /// Only stores settings; no driver exists until ConnectAsync resolves one.
        /// </summary>
        public OFDFiscalPrinter(OFDFiscalPrinters fiscalPrinter, FiscalPrinterExceptionLangs exceptionLang, ILogger logger, IServiceProvider serviceProvider)
        {
            _fiscalPrinter = fiscalPrinter;
            _exceptionLang = exceptionLang;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        private ILogger Logger { get => _logger; }

        public async Task<bool> IsConnected()
        {
            // Any failure, including a missing driver before the first connect, is reported as
            // false rather than thrown.
            try
            {
                CheckDriverInit();

                return await _driver.GetConnectionState().ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        public Task ConnectAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return ConnectAsync(DEFAULT_CASHIER, cancellationToken);
        }

        public async Task ConnectAsync(FiscalPrinterCashier cashier, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                // The driver is resolved only once; GetRequiredService throws when the type isn't
                // registered, which leaves _driver null so the next connect tries again.
                if (_driver == null)
                {
                    switch (_fiscalPrinter)
                    {
                        case OFDFiscalPrinters.Atol:
                            _driver = _serviceProvider.GetRequiredService<FiscalPrinterDrivers.AtolFiscalPrinterDriver>();
                            break;
                        case OFDFiscalPrinters.Shtrih:
                            _driver = _serviceProvider.GetRequiredService<FiscalPrinterDrivers.ShtrihFiscalPrinterDriver>();
                            break;
                        default:
                            // Caught by the general handler below and surfaced as a DISCONNECTED
                            // error, like any other failure here that is not a driver exception.
                            throw new NotSupportedException();
                    }
                }

                if (cashier == null)
                    cashier = DEFAULT_CASHIER;

                await _driver.ConnectAsync(cashier, cancellationToken).ConfigureAwait(false);
            }
            catch (FiscalPrinterDriverException)
            {
                // Driver exceptions pass through unchanged so callers see the driver's own error;
                // only other failures are mapped to DISCONNECTED.
                throw;
            }
            catch
            {
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.DISCONNECTED, _exceptionLang);
            }
        }

        public async Task DisconnectAsync()
        {
            CheckDriverInit();

            // _driver stays set after disconnecting, so a later ConnectAsync reuses the same
            // driver object.
            await _driver.DisconnectAsync().ConfigureAwait(false);
        }

        public async Task<FiscalPrinterReceiptResult> OpenShiftAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            CheckDriverInit();

            // Only an already open shift or one past 24 hours is rejected; any other status goes
            // on to open. This method has no try block, so driver errors propagate without a
            // receipt cancel.
            var shiftState = await _driver.GetShiftStatusAsync().ConfigureAwait(false);

            if (shiftState == FiscalPrinterShiftStatus.OPENED)
            {
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.SHIFT_OPENED, _exceptionLang);
            }
            else if (shiftState == FiscalPrinterShiftStatus.CLOSED_24_OUT)
            {
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.SHIFT_CLOSED_24_OUT, _exceptionLang);
            }

            return await _driver.OpenShiftAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<FiscalPrinterReceiptResult> CloseShiftAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            CheckDriverInit();

            var shiftState = await _driver.GetShiftStatusAsync().ConfigureAwait(false);

            // Only a closed shift is rejected, so both an open shift and one past 24 hours reach
            // the driver's close.
            if (shiftState == FiscalPrinterShiftStatus.CLOSED)
            {
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.SHIFT_CLOSED, _exceptionLang);
            }

            return await _driver.CloseShiftAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                CheckDriverInit();

                // Only exactly zero is rejected; negative amounts reach the driver. This
                // FiscalPrinterException is not caught below, so no cancel is sent for it.
                if (amount == decimal.Zero)
                    throw new FiscalPrinterException(FiscalPrinterErrorCodes.TRANSACTION_AMOUNT_EMPTY, _exceptionLang);

                return await _driver.CashIncomeAsync(amount, cancellationToken).ConfigureAwait(false);
            }
            catch (FiscalPrinterDriverException exception)
            {
                // Cancels any receipt the driver left open, then rethrows; if the cancel itself
                // throws, that exception propagates instead of the original.
                await CancelReceiptAsync();
                throw exception;
            }
        }

        public async Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                CheckDriverInit();

                // Same flow as CashIncomeAsync, with its own error code for a zero amount.
                if (amount == decimal.Zero)
                    throw new FiscalPrinterException(FiscalPrinterErrorCodes.ZERO_CASH_OUTCOME, _exceptionLang);

                return await _driver.CashOutcomeAsync(amount, cancellationToken).ConfigureAwait(false);
            }
            catch (FiscalPrinterDriverException exception)
            {
                await CancelReceiptAsync();
                throw exception;
            }
        }

        public async Task<FiscalPrinterReceiptResult> DepositAsync(POSDepositReceipt depositReceipt, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                CheckDriverInit();

                if (depositReceipt == null)
                    throw new ArgumentNullException(nameof(depositReceipt));

                // The checks run in order (null, no payments, zero deposit, payments short), so
                // the first failing one decides the error code.
                if (!depositReceipt.Payments.Any())
                    throw new FiscalPrinterException(FiscalPrinterErrorCodes.NO_PAYMENT_IN_RECEIPT, _exceptionLang);

                if (depositReceipt.DepositAmount == decimal.Zero)
                    throw new FiscalPrinterException(FiscalPrinterErrorCodes.ZERO_DEPOSIT, _exceptionLang);

                // The sum covers every payment entry, but only the first card and first cash
                // entries are registered below. Example: card 300 and cash 500 against a deposit
                // of 700 passes (800 ≥ 700); the driver is then paid 300 by card and 500 in cash
                // and closed with 700.
                if (depositReceipt.Payments.Sum(payment => payment.Amount) < depositReceipt.DepositAmount)
                    throw new FiscalPrinterException(FiscalPrinterErrorCodes.LESS_PAYMENTS, _exceptionLang);

                var cardPay = depositReceipt.Payments.FirstOrDefault(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Card)?.Amount ?? decimal.Zero;
                var cashPay = depositReceipt.Payments.FirstOrDefault(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Cash)?.Amount ?? decimal.Zero;

                // IsReturnDeposit is true exactly when the receipt type is RETURN.
                var receiptData = new FiscalPrinterOpenReceiptData
                {
                    ReceiptType = depositReceipt.ReceiptType,
                    TaxSystemType = depositReceipt.TaxSystemType,
                    ElectronicReceiptData = depositReceipt.ElectronicReceiptData,
                    ReturnedReceiptFiscalSign = depositReceipt.ReturnedReceiptFiscalSign,

                    IsReturnDeposit = depositReceipt.ReceiptType == FiscalPrinterReceiptTypes.RETURN
                };
                await _driver.OpenReceiptAsync(receiptData, cancellationToken).ConfigureAwait(false);

                // The whole deposit is printed as one position with quantity 1 and a unit price
                // equal to DepositAmount.
                var entry = new POSReceiptItemEntry
                {
                    ItemType = ItemEntryType.Deposit,
                    Quantity = 1,
                    UnitPrice = depositReceipt.DepositAmount,
                    PaymentType = FiscalPrinterPaymentTypes.DEPOSIT,
                    UnitName = string.Empty
                };
                await _driver.PrintReceiptPositionLineAsync(entry, depositReceipt.TaxSystemType).ConfigureAwait(false);

                if (cardPay > decimal.Zero)
                    await PayByCreditCardAsync(cardPay);

                // Cash is passed without a check here; PayByCashAsync itself skips zero or
                // negative amounts.
                await PayByCashAsync(cashPay);

                // Closes with DepositAmount rather than with the sum of the payments.
                return await _driver.CloseReceiptAsync(depositReceipt.DepositAmount, cancellationToken).ConfigureAwait(false);
            }
            catch (FiscalPrinterDriverException exception)
            {
                await CancelReceiptAsync();
                throw exception;
            }
        }

        public async Task<decimal> GetCashInRegisterAsync()
        {
            CheckDriverInit();

            return await _driver.GetCashAmountInCashRegistryAsync();
        }

        public async Task<FiscalPrinterStatusInfo> GetPrinterStatus()
        {
            CheckDriverInit();

            return await _driver.GetPrinterStatusAsync().ConfigureAwait(false);
        }

        public async Task PrintXReportAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            CheckDriverInit();

            await _driver.PrintReportAsync(FilscalPrinterReportTypes.XReport, cancellationToken).ConfigureAwait(false);
        }

        public async Task CancelReceiptAsync()
        {
            CheckDriverInit();

            await _driver.CancelReceiptAsync().ConfigureAwait(false);
        }

        public async Task<FiscalPrinterReceiptResult> PrintReceiptAsync(POSReceipt receipt, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                CheckDriverInit();
                // CheckReceipt throws only ArgumentNullException or FiscalPrinterException,
                // neither caught here, so a rejected receipt sends no cancel; nothing has been
                // opened at that point.
                CheckReceipt(receipt);

                // Only the first payment of each method counts; further entries of the same method
                // are not registered, although CheckReceipt included them in its sum.
                var cardPay = receipt.Payments.FirstOrDefault(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Card)?.Amount ?? decimal.Zero;
                var cashPay = receipt.Payments.FirstOrDefault(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Cash)?.Amount ?? decimal.Zero;
                var depositPay = receipt.Payments.FirstOrDefault(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Deposit)?.Amount ?? decimal.Zero;

                // This running total of the printed lines is never compared with the receipt
                // total. The close call uses receipt.AmountTotal.
                decimal totalEntryPrice = default;

                var receiptData = new FiscalPrinterOpenReceiptData
                {
                    ReceiptType = receipt.ReceiptType,
                    TaxSystemType = receipt.TaxSystemType,
                    ElectronicReceiptData = receipt.ElectronicReceiptData,
                    ReturnedReceiptFiscalSign = receipt.ReturnedReceiptFiscalSign
                };
                await _driver.OpenReceiptAsync(receiptData, cancellationToken).ConfigureAwait(false);

                // Marked entries are printed before unmarked ones, so the printed line order can
                // differ from the order of receipt.Items.
                foreach (var entry in receipt.Items.Where(@do => !string.IsNullOrWhiteSpace(@do.Mark)))
                {
                    await _driver.PrintReceiptPositionLineWithMarksAsync(entry, receipt.TaxSystemType).ConfigureAwait(false);

                    totalEntryPrice += entry.Total;
                }

                foreach (var entry in receipt.Items.Where(@in => string.IsNullOrWhiteSpace(@in.Mark)))
                {
                    await _driver.PrintReceiptPositionLineAsync(entry, receipt.TaxSystemType).ConfigureAwait(false);

                    totalEntryPrice += entry.Total;
                }

                // Payments are registered as deposit, then card, then cash; each helper skips a
                // non-positive amount.
                await PayByDepositAsync(depositPay);
                await PayByCreditCardAsync(cardPay);
                await PayByCashAsync(cashPay);

                return await _driver.CloseReceiptAsync(receipt.AmountTotal, cancellationToken).ConfigureAwait(false);
            }
            catch (FiscalPrinterDriverException exception)
            {
                await CancelReceiptAsync();
                throw exception;
            }
        }

        public async Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken cancellationToken = default(CancellationToken))
        {
            CheckDriverInit();

            await _driver.PrintReceiptCopyAsync(receiptNumber, cancellationToken).ConfigureAwait(false);
        }

        public async Task<FiscalPrinterReceiptResult> PrintReceiptCorrectionAsync(FiscalPrinterReceiptCorrectionTypes correctionType,
            FiscalPrinterReceiptCorrectionData correctionData, CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                CheckDriverInit();

                // The tax system is fixed to PS whatever the correction data holds. Only the open
                // call is made, and the SUCCESS result is built here rather than returned by the
                // driver.
                await _driver.OpenReceiptCorrectionAsync(correctionType, correctionData, FiscalPrinterTaxSystemTypes.PS, cancellationToken).ConfigureAwait(false);

                return new FiscalPrinterReceiptResult
                {
                    ReceiptState = FiscalPrinterReceiptStates.SUCCESS
                };
            }
            catch (FiscalPrinterDriverException exception)
            {
                await CancelReceiptAsync();
                throw exception;
            }
        }

        public async Task<FiscalPrinterReceiptResult> PrintTransactionReceiptAsync(POSTransactionReceipt receipt, CancellationToken token)
        {
            try
            {
                // Only Income and Outcome are dispatched; other types throw NotSupportedException,
                // which this catch does not handle. A driver failure inside CashIncomeAsync or
                // CashOutcomeAsync is cancelled there and then cancelled again by this catch.
                if (receipt == null)
                    throw new ArgumentNullException(nameof(receipt));

                switch (receipt.Type)
                {
                    case FiscalPrinterTransactionTypes.Income:
                        return await CashIncomeAsync(receipt.Amount, token);

                    case FiscalPrinterTransactionTypes.Outcome:
                        return await CashOutcomeAsync(receipt.Amount, token);

                    default:
                        throw new NotSupportedException();
                }
            }
            catch (FiscalPrinterDriverException exception)
            {
                await CancelReceiptAsync();
                throw exception;
            }
        }

        /// <summary>
        /// The checks run in order, so the first failing rule decides the error code; for example,
        /// a receipt with no items and no payments reports EMPTY_RECEIPT.
        /// </summary>
        private void CheckReceipt(POSReceipt receipt)
        {
            if (receipt == null)
                throw new ArgumentNullException(nameof(receipt));

            if (!receipt.Items.Any())
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.EMPTY_RECEIPT, _exceptionLang);

            if (!receipt.Payments.Any())
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.NO_PAYMENT_IN_RECEIPT, _exceptionLang);

            // Electronic receipt data needs at least an email or a phone; when the data is null
            // this rule is skipped.
            if (receipt.ElectronicReceiptData != null && string.IsNullOrWhiteSpace(receipt.ElectronicReceiptData.CustomerEmail) && string.IsNullOrWhiteSpace(receipt.ElectronicReceiptData.CustomerPhone))
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.EMPTY_CUSTOMER_CONTACT, _exceptionLang);

            // Overpayment passes this check, so cash above the total is accepted.
            if (receipt.Payments.Sum(payment => payment.Amount) < receipt.AmountTotal)
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.LESS_PAYMENTS, _exceptionLang);

            var cardPayments = receipt.Payments.FirstOrDefault(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Card)?.Amount ?? decimal.Zero;

            // When every payment is by card, the first card amount must equal the total exactly.
            // Example: a total of 1000 paid by two card entries of 400 and 600 passes the sum
            // check but fails here because 400 ≠ 1000. A single card entry of 1200 also fails,
            // while a cash entry of 1200 would pass.
            if (receipt.Payments.All(payment => payment.PaymentMethod == FiscalPrinterPaymentMethods.Card) && cardPayments != receipt.AmountTotal)
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.ONLY_CARD_PAYMENT_INCORRECT_TOTAL, _exceptionLang);

            // A return must carry the fiscal sign of the receipt being returned.
            if (receipt.ReceiptType == FiscalPrinterReceiptTypes.RETURN && string.IsNullOrWhiteSpace(receipt.ReturnedReceiptFiscalSign))
                throw new FiscalPrinterException(FiscalPrinterErrorCodes.EMPTY_RETURNED_CHEQUE_FISCAL_SIGN, _exceptionLang);
        }

        /// <summary>
        /// Each payment helper checks the driver again and calls ReceiptPaymentAsync only for
        /// positive amounts, so zero or negative amounts are skipped without an error.
        /// </summary>
        private async Task PayByDepositAsync(decimal depositPayAmount)
        {
            CheckDriverInit();

            if (depositPayAmount > decimal.Zero)
                await _driver.ReceiptPaymentAsync(depositPayAmount, FiscalPrinterPaymentMethods.Deposit).ConfigureAwait(false);
        }

        private async Task PayByCreditCardAsync(decimal cardPayAmount)
        {
            CheckDriverInit();

            if (cardPayAmount > decimal.Zero)
                await _driver.ReceiptPaymentAsync(cardPayAmount, FiscalPrinterPaymentMethods.Card).ConfigureAwait(false);
        }

        private async Task PayByCashAsync(decimal cashPayAmount)
        {
            CheckDriverInit();

            if (cashPayAmount > decimal.Zero)
                await _driver.ReceiptPaymentAsync(cashPayAmount, FiscalPrinterPaymentMethods.Cash).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands _driver and the error language to the base-class check that each operation runs
        /// before it uses the driver.
        /// </summary>
        private void CheckDriverInit()
        {
            CheckDriverInitialization(_driver, _exceptionLang);
        }
    }
}
