/*
 * Drives a Shtrih fiscal register through its DrvFR driver object: connecting, opening and closing
 * shifts, cash income and outcome, reports, sale and correction receipts with marked items, and
 * status queries. Driver calls are queued as tasks on a one-thread STA scheduler, so a command
 * runs on that thread after the property writes it reads. Result codes go back to the base class
 * check. ConnectAsync must run first, because it creates the driver, stores the cashier whose tags
 * later documents send, and writes table settings. A receipt runs OpenReceiptAsync, position
 * lines, ReceiptPaymentAsync for each payment method, then CloseReceiptAsync, or
 * CancelReceiptAsync to drop it.
 */
using Gizmo.PointOfService.Devices.FiscalPrinters.VAT;
using Gizmo.PointOfService.Devices.Interfaces;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Enums.ShtrihFiscalPrinter;
using Gizmo.PointOfService.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using System.Threading.Tasks;
using TaxSystem = Gizmo.PointOfService.Enums.FiscalPrinterTaxSystemTypes;
using System.Threading.Tasks.Schedulers;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    public class ShtrihFiscalPrinterDriver : BaseFiscalPrinterDriver, IPOSFiscalPrinterDriver, IDisposable
    {
        /// <summary>
        /// Null until the first ConnectAsync creates it. GetConnectionState checks for null, and
        /// Dispose uses a null-conditional call.
        /// </summary>
        private DrvFR _driver;
        private readonly IVatManager _vatManager;
        /// <summary>
        /// After connecting, this value replaces the configured connection password as the driver
        /// Password, and most commands set it again just before they run.
        /// </summary>
        private const int _cashierPassword = 30;

        private readonly IOptions<ShtrihConnectionOptions> _connectionOptions;

        /// <summary>
        /// A single STA worker thread. All driver work queued here runs one task at a time, in
        /// queue order, on that thread.
        /// </summary>
        private readonly StaTaskScheduler _scheduler = new StaTaskScheduler(1);

        public ShtrihFiscalPrinterDriver(
            ILogger<ShtrihFiscalPrinterDriver> logger,
            IOptions<ShtrihConnectionOptions> connectionOptions) : base(logger)
        {
            _vatManager = new VatManager();
            _connectionOptions = connectionOptions;
        }

        /// <summary>
        /// Устанавливает соединение с ККМ
        /// </summary>
        /// <param name="cashier">Кассир,под которым будет проводиться пробитие чеков</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns>Task</returns>
        public async Task ConnectAsync(FiscalPrinterCashier cashier, CancellationToken cancellationToken = default)
        {
            // The || short-circuits, so the Connected query is only queued when a driver already
            // exists. A connected driver is reused, and only the cashier, password and table
            // settings are refreshed.
            if (_driver == null || await ExecuteOnScheduler(() => !_driver.Connected))
            {
                await ExecuteOnScheduler (() =>
                {
                    // A new DrvFR is built on the scheduler thread, so the object is created on
                    // the same STA thread that later calls it.
                    _driver = new DrvFR();
                    _driver.ProtocolType = (int)_connectionOptions.Value.ProtocolType;
                    _driver.Password = _connectionOptions.Value.Password;
                    _driver.ConnectionType = (int)_connectionOptions.Value.ConnectionType;
                    // Only the Usb and EthernetUdp cases set port or network settings. Any other
                    // connection type leaves the driver with only the protocol, password and
                    // connection type.
                    switch (_connectionOptions.Value.ConnectionType)
                    {
                        case ShtrihConnectionType.Usb:
                            _driver.ComNumber = _connectionOptions.Value.ComNumber;
                            _driver.BaudRate = (int)_connectionOptions.Value.BaudRate;
                            _driver.Timeout = 5000;
                            break;
                        case ShtrihConnectionType.EthernetUdp:
                            _driver.TCPConnectionTimeout = 5000;
                            _driver.ComputerName = _connectionOptions.Value.ComputerName;
                            _driver.TCPPort = _connectionOptions.Value.TCPPort;
                            _driver.IPAddress = "";
                            _driver.UseIPAddress = false;
                            break;
                    }
                });

                // Connect runs with the password from the options. The switch to the cashier
                // password comes only after the connection succeeds.
                await CheckResultCodeAsync(() => _driver.Connect());
            }

            // The stored cashier is what SendCashierDataAsync later sends as tags. It is stored on
            // every call, even when the existing connection was kept.
            _cashier = cashier;

            await ExecuteOnScheduler(() => _driver.Password = _cashierPassword);

            // Clears any pending print state before the table writes, so WriteTable is not sent
            // while an earlier document is still printing.
            await CheckPrinterBeforePrintAsync(cancellationToken);
            
            await SetupTableSettingsAsync();
        }

        /// <summary>
        /// Отключение ККМ
        /// </summary>
        /// <returns>Task</returns>
        public Task DisconnectAsync()
        {
            return ExecuteOnScheduler(() => _driver.Disconnect());
        }

        /// <summary>
        /// Получения состояния подключения
        /// </summary>
        /// <returns>Task</returns>
        public Task<bool> GetConnectionState()
        {
            try 
            {
                // With no driver yet, this returns false straight away and queues nothing on the
                // scheduler.
                if (_driver == null)
                {
                    return Task.FromResult(false);
                }

                return ExecuteOnScheduler(() => _driver.Connected);
            } 
            catch 
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Открыть смену
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterReceiptResult> OpenShiftAsync(CancellationToken cancellationToken = default)
        {
            // Opening a shift is begin, cashier tags, then open. The cashier tags must go between
            // FNBeginOpenSession and FNOpenSession so that they belong to the shift-open document.
            await CheckPrinterBeforePrintAsync(cancellationToken);

            await CheckResultCodeAsync(() => _driver.FNBeginOpenSession());

            await SendCashierDataAsync();

            await CheckResultCodeAsync(() => _driver.FNOpenSession());

            // Waits for the printout before reading DocumentNumber, so the number returned is the
            // one for the document just printed.
            await CheckDocumentClosedAsync(cancellationToken);

            return new FiscalPrinterReceiptResult
            {
                ReceiptState = FiscalPrinterReceiptStates.Printed,
                DocumentNumber = await ExecuteOnScheduler(() => _driver.DocumentNumber)
            };
        }

        /// <summary>
        /// Закрыть смену
        /// </summary>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterReceiptResult> CloseShiftAsync(CancellationToken cancellationToken = default)
        {
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // Same order as opening: begin, cashier tags, close, wait for the printout, then read
            // the document number.
            await CheckResultCodeAsync(() => _driver.FNBeginCloseSession());

            await SendCashierDataAsync();

            await CheckResultCodeAsync(() => _driver.FNCloseSession());

            await CheckDocumentClosedAsync(cancellationToken);

            return new FiscalPrinterReceiptResult
            {
                ReceiptState = FiscalPrinterReceiptStates.Printed,
                DocumentNumber = await ExecuteOnScheduler(() => _driver.DocumentNumber)
            };
        }

        /// <summary>
        /// Внесение кассой
        /// </summary>
        /// <param name="amount">Сумма</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken cancellationToken = default)
        {
            // Summ1 carries the amount that the CashIncome command reads. No pre-print check runs
            // here, and the result carries no document number.
            await ExecuteOnScheduler(() => _driver.Summ1 = amount);

            await CheckResultCodeAsync(() => _driver.CashIncome());

            return new FiscalPrinterReceiptResult
            {
                ReceiptState = FiscalPrinterReceiptStates.Printed
            };
        }

        /// <summary>
        /// Выемка кассой
        /// </summary>
        /// <param name="amount">Сумма</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken cancellationToken = default)
        {
            // Uses the same Summ1 register as CashIncomeAsync, then runs the outcome command.
            await ExecuteOnScheduler(() => _driver.Summ1 = amount);

            await CheckResultCodeAsync(() => _driver.CashOutcome());

            return new FiscalPrinterReceiptResult
            {
                ReceiptState = FiscalPrinterReceiptStates.Printed
            };
        }

        /// <summary>
        /// Получить статус кассы
        /// </summary>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterStatusInfo> GetPrinterStatusAsync()
        {
            // ECRMode is read from the status that GetShortECRStatus just fetched. The code treats
            // mode 8 as an open receipt.
            await CheckResultCodeAsync(() => _driver.GetShortECRStatus());

            bool isReceiptOpen = await ExecuteOnScheduler(() => _driver.ECRMode == 8);

            var receiptStatus = isReceiptOpen ? FiscalPrinterReceiptStatus.ReceiptOpen : FiscalPrinterReceiptStatus.ReceiptClosed;

            await CheckResultCodeAsync(() => _driver.FNGetCurrentSessionParams());

            // The shift number comes from FNGetCurrentSessionParams, not from the short status.
            int shiftNumber = await ExecuteOnScheduler(() => _driver.SessionNumber);

            // With a receipt open, the shift is reported Open without another query.
            // GetShiftStatusAsync would map mode 8 to Closed, because it only recognises modes 3
            // and 2.
            var shiftStatus = receiptStatus == FiscalPrinterReceiptStatus.ReceiptOpen ? FiscalPrinterShiftStatus.Open : await GetShiftStatusAsync();

            return new FiscalPrinterStatusInfo(new FiscalPrinterStatusInfoParams 
            {
                ReceiptStatus = receiptStatus,
                ShiftNumber = shiftNumber,
                ShiftStatus = shiftStatus
            });
        }

        /// <summary>
        /// Получить статус текущей смены
        /// </summary>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterShiftStatus> GetShiftStatusAsync()
        {
            await CheckResultCodeAsync(() => _driver.GetShortECRStatus());

            // Both comparisons read ECRMode from the single status fetched above. Mode 3 maps to
            // Expired, 2 to Open, and any other mode, including 8, to Closed.
            if (await ExecuteOnScheduler(() => _driver.ECRMode == 3))
            {
                return FiscalPrinterShiftStatus.Expired;
            }
            else if (await ExecuteOnScheduler(() => _driver.ECRMode == 2))
            {
                return FiscalPrinterShiftStatus.Open;
            }
            else
            {
                return FiscalPrinterShiftStatus.Closed;
            }
        }

        /// <summary>
        /// Печатает отчет
        /// </summary>
        /// <param name="reportType">Тип отчета</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><see cref="Task"/>, представляющий результат асинхронной операции</returns>
        public async Task PrintReportAsync(FilscalPrinterReportTypes reportType, CancellationToken cancellationToken = default)
        {
            // X is PrintReportWithoutCleaning, the report without clearing the shift; Z is
            // PrintReportWithCleaning, which clears the totals and closes the shift. Unknown types
            // print nothing.
            switch (reportType)
            {
                case FilscalPrinterReportTypes.X:

                    await ExecuteOnScheduler(() => _driver.Password = _cashierPassword);

                    await CheckResultCodeAsync(() => _driver.PrintReportWithoutCleaning());

                    break;
                case FilscalPrinterReportTypes.Z:

                    await ExecuteOnScheduler(() => _driver.Password = _cashierPassword);

                    await CheckResultCodeAsync(() => _driver.PrintReportWithCleaning());

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Откывыает чек
        /// </summary>
        /// <param name="openReceiptData">Данный, необходимы для регистрации чека</param>
        /// <param name="cancellationToken">Токен отмены</param>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task OpenReceiptAsync(FiscalPrinterOpenReceiptData openReceiptData, CancellationToken cancellationToken = default)
        {
            // Waits out any unfinished document before a new receipt is opened.
            await CheckPrinterBeforePrintAsync(cancellationToken);

            bool isElectroReceipt = openReceiptData.ElectronicReceiptData != null;

            if (isElectroReceipt)
            {
                // The flag written to table 17, row 1, field 7 follows whether electronic receipt
                // data is present: "1" when it is, "0" otherwise.
                await WriteTableFieldValueOfStringAsync(17, 1, 7, "1");
            }
            else
            {
                await WriteTableFieldValueOfStringAsync(17, 1, 7, "0");
            }

            await ExecuteOnScheduler(() =>
            {
                // SecurityDeposit and unlisted receipt types set no CheckType here, so OpenCheck
                // runs with whatever CheckType the driver already holds.
                switch (openReceiptData.ReceiptType)
                {
                    case FiscalPrinterReceiptTypes.Sale:

                        _driver.CheckType = 0;
                        break;

                    case FiscalPrinterReceiptTypes.RefundSale:

                        _driver.CheckType = 2;

                        break;

                    case FiscalPrinterReceiptTypes.BuyBack:

                        _driver.CheckType = 1;

                        break;

                    case FiscalPrinterReceiptTypes.RefundBuyback:

                        _driver.CheckType = 3;

                        break;

                    case FiscalPrinterReceiptTypes.SecurityDeposit:

                        break;

                    default:
                        break;
                }

                // Tax system types not listed here leave TaxType unchanged by this method.
                switch (openReceiptData.TaxSystemType)
                {
                    case FiscalPrinterTaxSystemTypes.SimplifiedIncome:

                        _driver.TaxType = 1;

                        break;

                    case FiscalPrinterTaxSystemTypes.SimplifiedIncomeOutcome:

                        _driver.TaxType = 10;

                        break;

                    case FiscalPrinterTaxSystemTypes.OSN:

                        _driver.TaxType = 100;

                        break;

                    case FiscalPrinterTaxSystemTypes.ESHN:

                        _driver.TaxType = 100000;

                        break;

                    case FiscalPrinterTaxSystemTypes.Patent:

                        _driver.TaxType = 10000;

                        break;
                }

                _driver.Password = _cashierPassword;
            });

            // OpenCheck uses the CheckType, TaxType and Password set in the scheduler task above.
            // That task ran to completion before this command was queued.
            await CheckResultCodeAsync(() => _driver.OpenCheck());

            if (isElectroReceipt)
            {
                // The customer contact goes through the CustomerEmail property. The email is used
                // if it is not blank; otherwise the phone is used.
                await ExecuteOnScheduler(() => _driver.CustomerEmail = !string.IsNullOrWhiteSpace(openReceiptData.ElectronicReceiptData.CustomerEmail) 
                    ? openReceiptData.ElectronicReceiptData.CustomerEmail 
                    : openReceiptData.ElectronicReceiptData.CustomerPhone);

                await CheckResultCodeAsync(() => _driver.FNSendCustomerEmail());
            }

            // The returned receipt's fiscal sign is sent as a tag in two cases: a sale refund that
            // is not a deposit return, even if the sign is blank; or a deposit return whose sign
            // is not blank.
            if ((openReceiptData.ReceiptType == FiscalPrinterReceiptTypes.RefundSale && !openReceiptData.IsReturnDeposit)
                || (openReceiptData.IsReturnDeposit && !string.IsNullOrWhiteSpace(openReceiptData.ReturnedReceiptFiscalSign)))
            {
                await SendStringTag(FiscalPrinterTags.FFDStringForPrinting, openReceiptData.ReturnedReceiptFiscalSign);
            }

            // Zeroes Summ1 to Summ4 so that payments set by ReceiptPaymentAsync for this receipt
            // do not mix with amounts left over from earlier commands.
            await ResetPaymentRegistersAsync();
        }

        /// <summary>
        /// Печатает позицию в чеке
        /// </summary>
        /// <param name="positionLine">Позиция</param>
        /// <param name="taxSyemType">Система налогообложения</param>
        /// <returns><see cref="Task"/>, представляющий результат асинхронной операции</returns>
        public async Task PrintReceiptPositionLineAsync(POSReceiptItemEntry positionLine, TaxSystem taxSyemType)
        {
            // The VAT rate depends only on the tax system passed in, not on the item.
            var vatRate = _vatManager.GetVatByTaxSystem(taxSyemType);

            await ExecuteOnScheduler(() =>
            {
                _driver.Quantity = positionLine.Quantity;
                _driver.Price = positionLine.UnitPrice;
                _driver.StringForPrinting = positionLine.UnitName ?? "";
                _driver.Password = _cashierPassword;

                // Maps the VAT rate to the driver's Tax1 index from 1 to 6. A rate not listed
                // leaves Tax1 unchanged.
                switch (vatRate)
                {
                    case FiscalPrinterVATSystem.Vat20: _driver.Tax1 = 1; break;
                    case FiscalPrinterVATSystem.Vat10: _driver.Tax1 = 2; break;
                    case FiscalPrinterVATSystem.Vat120: _driver.Tax1 = 3; break;
                    case FiscalPrinterVATSystem.Vat110: _driver.Tax1 = 4; break;
                    case FiscalPrinterVATSystem.Vat0: _driver.Tax1 = 5; break;
                    case FiscalPrinterVATSystem.NoVAT: _driver.Tax1 = 6; break;
                }

                _driver.PaymentItemSign = (int)positionLine.ItemType;
                _driver.PaymentTypeSign = (int)positionLine.PaymentType;
            });

            _driver.MeasureUnit = (int)positionLine.MeasurementUnit;

            // A positive discount sends the line through FNDiscountOperation with DiscountValue. A
            // discount of zero or less uses plain FNOperation.
            if (positionLine.Discount > Decimal.Zero)
            {
                await ExecuteOnScheduler(() => _driver.DiscountValue = positionLine.Discount);
                await CheckResultCodeAsync(() => _driver.FNDiscountOperation());
            }
            else
            {
                await CheckResultCodeAsync(() => _driver.FNOperation());
            }
        }

        public async Task ReceiptPaymentAsync(decimal amountPaid, FiscalPrinterPaymentMethods paymentMethod)
        {

            // A zero payment returns before touching any register, so an unused payment method
            // leaves its register at the zero set when the receipt was opened.
            if(amountPaid == 0)
            {
                return;
            }

            // No command is sent here: the amounts wait in the registers until FNCloseCheckEx in
            // CloseReceiptAsync. Each call assigns rather than adds, so a second Cash call of 50
            // after 100 leaves Summ1 at 50. Payment methods not listed set nothing.
            await ExecuteOnScheduler(()  => 
            {
                if (paymentMethod == FiscalPrinterPaymentMethods.ElectronicPayment)
                {
                    _driver.Summ14 = amountPaid;
                }
                else if (paymentMethod == FiscalPrinterPaymentMethods.Cash)
                {
                    _driver.Summ1 = amountPaid;
                }
                else if(paymentMethod == FiscalPrinterPaymentMethods.Card)
                {
                    _driver.Summ2 = amountPaid;
                }
            });
        }

        /// <summary>
        /// Закрывает чек
        /// </summary>
        /// <param name="totalSum">Общая сумма</param>
        /// <returns><see cref="Task{TResult}"/>, представляющий результат асинхронной операции</returns>
        public async Task<FiscalPrinterReceiptResult> CloseReceiptAsync(decimal totalSum, CancellationToken cancellationToken = default)
        {
            // Cashier tags must come before FNCloseCheckEx so they are part of the closed receipt.
            await SendCashierDataAsync();

            await CheckResultCodeAsync(() => _driver.FNCloseCheckEx());

            await CheckDocumentClosedAsync(cancellationToken);

            // Clears the three payment registers this driver fills, so the amounts are not carried
            // into a later receipt or cash command.
            await ExecuteOnScheduler(() =>
            {
                _driver.Summ1 = Decimal.Zero;
                _driver.Summ2 = Decimal.Zero;
                _driver.Summ14 = Decimal.Zero;
            });

            // The fiscal sign and document number are read in one scheduler task, after the print
            // has finished.
            return await ExecuteOnScheduler(() => new FiscalPrinterReceiptResult
            {
                ReceiptState = FiscalPrinterReceiptStates.Printed,
                FiscalSign = _driver.FiscalSignAsString,
                DocumentNumber = _driver.DocumentNumber
            });
        }

        /// <summary>
        /// Отменяет чек
        /// </summary>
        /// <returns><see cref="Task"/>, представляющий результат асинхронной операции</returns>
        public async Task CancelReceiptAsync()
        {
            await CheckResultCodeAsync(() => _driver.GetShortECRStatus());

            // Cancels only while the code treats the mode as an open receipt (8). Otherwise it
            // does nothing, so it can be called when no receipt is open.
            if (await ExecuteOnScheduler(() => _driver.ECRMode == 8))
            {
                await ExecuteOnScheduler(() => _driver.Password = _cashierPassword);
                await CheckResultCodeAsync(() => _driver.CancelCheck());
            }
        }

        public void Dispose()
        {
            // Dispose blocks until the disconnect, if a driver was ever made, has run on the driver
            // thread, and then ends that thread.
            ExecuteOnScheduler(() => _driver?.Disconnect()).GetAwaiter().GetResult();

            _scheduler.Dispose();

            GC.SuppressFinalize(this);
        }

        public override async Task SendCashierDataAsync()
        {
            // Throws when neither ConnectAsync nor SetCashierAsync has stored a cashier. This
            // stops any tag from being sent in that case.
            if (_cashier == null)
                throw new ArgumentNullException(nameof(_cashier));

            await SendStringTag(FiscalPrinterTags.FFDCashierName, _cashier.Name);

            // The cashier INN tag is optional and is sent only when the INN is not blank.
            if (!string.IsNullOrWhiteSpace(_cashier.INN))
            {
                await SendStringTag(FiscalPrinterTags.FFDCashierINN, _cashier.INN);
            }
        }

        public async Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken cancellationToken = default)
        {
            // DocumentNumber is set to select which stored document FNPrintDocument prints again.
            await ExecuteOnScheduler(() => _driver.DocumentNumber = receiptNumber);

            await CheckResultCodeAsync(() => _driver.FNPrintDocument());

            await CheckDocumentClosedAsync(cancellationToken);
        }

        public async Task OpenReceiptCorrectionAsync(
            FiscalPrinterReceiptCorrectionTypes receiptCorrectionType,
            FiscalPrinterReceiptCorrectionData correctionData,
            TaxSystem taxSystemType = default,
            CancellationToken cancellationToken = default)
        {
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // The correction follows begin, cashier tags, the base document number tag (1179), set
            // type and sign, then build. Income maps to calculation sign 1, and every other type
            // maps to 3.
            await CheckResultCodeAsync(() => _driver.FNBeginCorrectionReceipt());

            await SendCashierDataAsync();

            await SendStringTag(FiscalPrinterTags.CorrectionBaseNumber, correctionData.DocumentNumber);

            // The correction reason's enum value is passed to the driver unchanged as its numeric
            // value.
            _driver.CorrectionType = (int)correctionData.CorrectionReason;
            _driver.CalculationSign = receiptCorrectionType == FiscalPrinterReceiptCorrectionTypes.Income ? 1 : 3;

            await CheckResultCodeAsync(() => _driver.FNBuildCorrectionReceipt2());

            await CheckDocumentClosedAsync(cancellationToken);
        }

        public async Task<decimal> GetCashAmountInCashRegistryAsync()
        {
            // RegisterNumber picks the register that GetCashReg reads into ContentsOfCashRegister.
            await ExecuteOnScheduler(() => 
            {
                _driver.Password = _cashierPassword;
                _driver.RegisterNumber = 241; // Сумма денег в денежном ящике
            });
            
            await CheckResultCodeAsync(() => _driver.GetCashReg());
            return await ExecuteOnScheduler(() => _driver.ContentsOfCashRegister);
        }

        #region Helpers

        /// <summary>
        /// Polls the short status every 100 delay units until the advanced mode is 0. Mode 2 sets a
        /// paper-out flag, and a later mode 3 with the flag set sends ContinuePrint. For example,
        /// the modes 2, 2, 3, 0 set the flag, keep waiting, continue the print, then return.
        /// </summary>
        private async Task CheckDocumentClosedAsync(CancellationToken cancellationToken)
        {
            bool isPaperOut = false;

            do
            {
                await CheckResultCodeAsync(() => _driver.GetShortECRStatus());

                int advancedMode = await ExecuteOnScheduler(() => _driver.ECRAdvancedMode);

                if (advancedMode == 0)
                {
                    return;
                }

                if (advancedMode == 2)
                {
                    isPaperOut = true;
                }

                // Mode 3 without an earlier mode 2 in this loop is not continued here.
                // CheckPrinterBeforePrintAsync handles a mode 3 that exists before the loop
                // starts.
                if (isPaperOut && advancedMode == 3)
                {
                    try
                    {
                        await CheckResultCodeAsync(() => _driver.ContinuePrint());
                    }
                    catch (Exception)
                    {
                        await CancelReceiptAsync();
                        throw;
                    }

                    // Clearing the flag means a second paper-out must show mode 2 again before
                    // another ContinuePrint.
                    isPaperOut = false;
                }

                await Task.Delay(100);
            }
            while (await ExecuteOnScheduler(() => _driver.ECRAdvancedMode != 0 && !cancellationToken.IsCancellationRequested));
        }

        private async Task CheckPrinterBeforePrintAsync(CancellationToken token)
        {
            await CheckResultCodeAsync(() => _driver.GetShortECRStatus());

            // A mode 3 already present is resumed once before the polling loop, which only resumes
            // after it has seen mode 2 itself.
            if (await ExecuteOnScheduler(() => _driver.ECRAdvancedMode == 3))
            {
                await CheckResultCodeAsync(() => _driver.ContinuePrint());
            }

            await CheckDocumentClosedAsync(token);
        }

        private Task ResetPaymentRegistersAsync()
        {
            // Zeroes Summ1 to Summ4. CloseReceiptAsync zeroes Summ1, Summ2 and Summ14, which are
            // the registers ReceiptPaymentAsync fills.
            return ExecuteOnScheduler(() =>
            {
                _driver.Summ1 = Decimal.Zero;
                _driver.Summ2 = Decimal.Zero;
                _driver.Summ3 = Decimal.Zero;
                _driver.Summ4 = Decimal.Zero;
            });
        }

        private async Task WriteTableFieldValueOfStringAsync(int tableNumber, int rowNumber, int fieldNumber, string value)
        {
            // Table, row, field, value and password must all be set before WriteTable, since that
            // command reads them from the driver's properties.
            await ExecuteOnScheduler(() =>
            {
                _driver.TableNumber = tableNumber;
                _driver.RowNumber = rowNumber;
                _driver.FieldNumber = fieldNumber;
                _driver.ValueOfFieldString = value;
                _driver.Password = _cashierPassword;
            });

            await CheckResultCodeAsync(() => _driver.WriteTable());
        }

        private async Task SendStringTag(FiscalPrinterTags tag, string value) 
        {
            await ExecuteOnScheduler(() => 
            {
                // The tag number is the enum's numeric value. The tag type is always 7 for string
                // tags sent this way.
                _driver.TagNumber = (int)tag;
                _driver.TagType = 7;
                _driver.TagValueStr = value;
            });

            await CheckResultCodeAsync(() => _driver.FNSendTag());
        }

        #endregion

        public override async Task<FiscalPrinterErrorMessage> GetErrorMessageAsync()
        {
            // Already on the driver thread, the code reads directly, without queueing another task
            // onto the single worker that is running the caller.
            if (TaskScheduler.Current == _scheduler)
            {
                return new FiscalPrinterErrorMessage(_driver.ResultCode, _driver.ResultCodeDescription);
            }
                
            return await ExecuteOnScheduler(() => new FiscalPrinterErrorMessage(_driver.ResultCode, _driver.ResultCodeDescription));
        }

        public override async Task CheckResultCodeAsync(Func<int> method)
        {
            // When already on the driver thread, the method runs inline and the base check gets it
            // directly, without queueing onto the one worker that is busy with the caller.
            if (TaskScheduler.Current == _scheduler)
            {
                await base.CheckResultCodeAsync(method);
                return;
            }

            // Off the driver thread, the command runs on the scheduler first. The base check then
            // gets a function that returns only the captured code, so it does not call the driver
            // itself.
            int resultCode = await ExecuteOnScheduler(method);

            await base.CheckResultCodeAsync(() => resultCode);
        }

        #region Init table settings

        /// <summary>
        /// Writes the fixed values 0, 1 and 1 to three table fields at connect time. The same
        /// WriteTableIntegerFieldValueAsync path is used for each.
        /// </summary>
        private async Task SetupTableSettingsAsync()
        {
            await WriteTableIntegerFieldValueAsync(1, 14, 0);
            await WriteTableIntegerFieldValueAsync(1, 16, 1);
            await WriteTableIntegerFieldValueAsync(17, 16, 1);
        }

        /// <summary>
        /// GetFieldStruct fills FieldType for the chosen table and field, and the value is then
        /// written in the matching form. For a string field, a value of 1 is written as "1". No
        /// RowNumber is set here.
        /// </summary>
        private async Task WriteTableIntegerFieldValueAsync(int tableNumber, int fieldNumber, int value)
        {
            await ExecuteOnScheduler(() =>
            {
                _driver.TableNumber = tableNumber;
                _driver.FieldNumber = fieldNumber;
            });

            await CheckResultCodeAsync(() => _driver.GetFieldStruct());

            // Table and field are set again before the value, so WriteTable targets the same field
            // that GetFieldStruct described.
            await ExecuteOnScheduler(() =>
            {
                _driver.TableNumber = tableNumber;
                _driver.FieldNumber = fieldNumber;

                if (_driver.FieldType)
                {
                    _driver.ValueOfFieldString = value.ToString();
                }
                else
                {
                    _driver.ValueOfFieldInteger = value;
                }
            });

            await CheckResultCodeAsync(() => _driver.WriteTable());
        }

        #endregion

        #region Helpers for all api

        /// <summary>
        /// Queues func on the STA scheduler and returns its result. CancellationToken.None means a
        /// queued call is not dropped before it runs, and an exception thrown by func faults the
        /// task and rethrows on await.
        /// </summary>
        private Task<T> ExecuteOnScheduler<T>(Func<T> func)
        {
            return Task.Factory.StartNew<T>(
                func, 
                CancellationToken.None, 
                TaskCreationOptions.None, 
                _scheduler);
        }

        /// <summary>
        /// The awaited Action version finishes only after the action has run on the driver thread,
        /// so the next driver command sees the property values it set.
        /// </summary>
        private async Task ExecuteOnScheduler(Action func)
        {
            await Task.Factory.StartNew(
                func, 
                CancellationToken.None, 
                TaskCreationOptions.None, 
                _scheduler);
        }

        #endregion

        #region IPOSFiscalPrinterDriver

        /// <summary>
        /// The explicit interface member passes straight to the base class's cashier setter.
        /// </summary>
        Task IPOSFiscalPrinterDriver.SetCashierAsync(FiscalPrinterCashier cashier)
        {
            return base.SetCashierAsync(cashier);
        }

        public async Task PrintReceiptPositionLineWithMarksAsync(POSReceiptItemEntry positionLine, FiscalPrinterTaxSystemTypes taxSyemType)
        {
            // The position line is registered before the marking code is checked. A failed check
            // later in this method therefore comes after the line was already sent.
            await PrintReceiptPositionLineAsync(positionLine, taxSyemType);

            var markingCode = positionLine.Mark;

            _driver.BarCode = markingCode;

            await CheckResultCodeAsync(() => _driver.FNSendItemBarcode());

            _driver.BarCode = markingCode;
            _driver.ItemStatus = 9;
            _driver.CheckItemMode = 0;

            await CheckResultCodeAsync(() => _driver.FNCheckItemBarcode());

            // When ItemSaleServerAllowed is 0, the marking code is declined on the device and an
            // exception stops the sale. Otherwise the code is accepted.
            if (_driver.ItemSaleServerAllowed == 0)
            {
                await CheckResultCodeAsync(() => _driver.FNDeclineMarkingCode());

                throw new Exception("The barcode has not been verified.");
            }

            await CheckResultCodeAsync(() => _driver.FNAcceptMakringCode());
        }

        #endregion
    }
}
