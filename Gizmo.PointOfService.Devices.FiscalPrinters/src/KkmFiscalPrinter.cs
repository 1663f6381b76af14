/*
 * Adapts a point-of-service fiscal printer interface to a KKM server client: each operation builds
 * a request around the shared device filter, sends it through the client and turns the reply into
 * a receipt number, fiscal sign, shift status or cash total. The ConnectAsync overloads that take
 * a cashier must run before the methods that need one, since they store the cashier and write the
 * INN and device number into the filter that later requests are built from. Most calls go through
 * GetValidatedResponse, which attaches a license token when the license server is enabled and
 * turns any non-Ok reply into an exception, with a few known server errors mapped to
 * FiscalPrinterException codes. Card payments are charged on the terminal before a receipt is
 * registered, and an emergency reversal is sent if registration then fails. The enum mappers
 * translate point-of-service types into the server's types, mostly falling back to a default or
 * throwing NotSupportedException on unknown values.
 */
using Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Gizmo.PointOfService.Models;
using Gizmo.Web.Api.Kkt;
using Gizmo.Web.Api.Kkt.Models;
using Gizmo.Web.Api.Kkt.Models.Input;
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;
using Gizmo.Web.Api.Kkt.Models.Output;
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using CalculationItemType = Gizmo.Web.Api.Kkt.Models.Input.Common.Enums.CalculationItemType;
using FiscalPrinterReceiptCorrectionTypes = Gizmo.PointOfService.Enums.FiscalPrinters.FiscalPrinterReceiptCorrectionTypes;
using FiscalPrinterReceiptTypes = Gizmo.PointOfService.Enums.FiscalPrinterReceiptTypes;
using RegisterCheckCorrectionType = Gizmo.Web.Api.Kkt.Models.Input.Common.Enums.RegisterCheckCorrectionType;
using RegisterCheckType = Gizmo.Web.Api.Kkt.Models.Input.Common.Enums.RegisterCheckType;
using ResponseStatus = Gizmo.Web.Api.Kkt.Models.Output.Common.Enums.ResponseStatus;
using SessionState = Gizmo.Web.Api.Kkt.Models.Output.Common.Enums.SessionState;
using TaxVariantType = Gizmo.Web.Api.Kkt.Models.Input.Common.Enums.TaxVariantType;
using VatRateType = Gizmo.Web.Api.Kkt.Models.Input.Common.Enums.VatRateType;
#pragma warning disable CS8669

namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    public partial class KkmFiscalPrinter : IPOSFiscalPrinter, IPOSGenericDevice, IDisposable
    {
        private readonly ILogger _logger;
        private readonly KkmServerOptions _options;
        private readonly IKkmServerClient _kkmServer;
        /// <summary>
        /// Shared filter that selects the cash register on the server; every request is constructed
        /// from it, and the ConnectAsync overloads overwrite its INN and device number in place.
        /// </summary>
        private readonly DeviceFilter _deviceFilter;

        /// <summary>
        /// Set by the ConnectAsync overloads that take a cashier and cleared by DisconnectAsync and
        /// Dispose; the receipt, deposit, correction and open-shift methods read its name and INN
        /// without a null check, so one of those overloads must have run first.
        /// </summary>
        private FiscalPrinterCashier? _cashier;

        public KkmFiscalPrinter(ILogger<KkmFiscalPrinter> logger, IKkmServerClient kkmServer, IOptions<KkmServerOptions> options)
        {
            _logger = logger;
            _options = options.Value;
            _kkmServer = kkmServer;
            // With an acquiring terminal the configured device number is fixed from the start;
            // otherwise the filter starts empty until a ConnectAsync overload fills it.
            _deviceFilter = !options.Value.UseAcquiringTerminal ? new DeviceFilter() : new DeviceFilter { DeviceNumber = options.Value.DeviceNumber };
        }

        /// <summary>
        /// Changes nothing and leaves the filter as the constructor set it; no server call is made
        /// on connect.
        /// </summary>
        public Task ConnectAsync(CancellationToken ct = default)
        {
            return Task.CompletedTask;
        }

        public Task ConnectAsync(FiscalPrinterCashier cashier, CancellationToken ct = default)
        {
            // With an acquiring terminal the configured device number wins over the cashier's own,
            // and the cashier object passed in is changed to match, so the caller sees the
            // replaced number.
            if (_options.UseAcquiringTerminal)
            {
                cashier.NumDevice = _options.DeviceNumber;
            }

            _cashier = cashier;
            _deviceFilter.InnKkm = cashier.KkmInn;
            _deviceFilter.DeviceNumber = cashier.NumDevice;
            return Task.CompletedTask;
        }

        public Task ConnectAsync(FiscalPrinterCashier cashier, int deviceNumber, CancellationToken ct)
        {
            // Both the cashier and the explicit number are overridden with an acquiring terminal;
            // otherwise deviceNumber, not the cashier's NumDevice, goes into the filter, e.g. a
            // cashier with NumDevice 1 and deviceNumber 2 selects device 2.
            if (_options.UseAcquiringTerminal)
            {
                cashier.NumDevice = _options.DeviceNumber;
                deviceNumber = _options.DeviceNumber;
            }

            _cashier = cashier;
            _deviceFilter.InnKkm = cashier.KkmInn;
            _deviceFilter.DeviceNumber = deviceNumber;
            return Task.CompletedTask;
        }

        public Task ConnectAsync(int deviceNumber, CancellationToken ct)
        {
            if (_options.UseAcquiringTerminal)
            {
                deviceNumber = _options.DeviceNumber;
            }

            // Only the device number changes; the INN and cashier set by an earlier call stay in
            // place.
            _deviceFilter.DeviceNumber = deviceNumber;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports connected without asking the server, since connecting here only stores local
        /// state.
        /// </summary>
        public Task<bool> IsConnected()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Clears the cashier only; the device filter keeps its INN and device number for later
        /// calls.
        /// </summary>
        public Task DisconnectAsync()
        {
            _cashier = null;
            return Task.FromResult((FiscalPrinterCashier)null);
        }

        public async Task<FiscalPrinterReceiptResult?> OpenShiftAsync(CancellationToken ct = default)
        {
            try
            {
                OpenShiftRequest request = new(_deviceFilter)
                {
                    CashierName = _cashier.Name,
                    CashierVatIn = _cashier.INN
                };
                // A shift that is already open comes back as an error text, which ValidateResponse
                // maps to ShiftIsAlreadyOpen; the catch below turns that code into a null result,
                // so opening twice does not throw.
                OpenShiftResponse result = await GetValidatedResponse(_kkmServer.OpenShift, request, ct);
                return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber };
            }
            catch (FiscalPrinterException e)
            {
                if (e.ErrorCode == FiscalPrinterErrorCodes.ShiftIsAlreadyOpen)
                {
                    return null;
                }

                throw;
            }
        }

        public async Task<FiscalPrinterReceiptResult?> CloseShiftAsync(CancellationToken ct = default)
        {
            try
            {
                // Unlike opening, the cashier is read with null checks, so a shift can be closed
                // after DisconnectAsync; the name and INN are then sent as null.
                CloseShiftRequest request = new(_deviceFilter)
                {
                    CashierName = _cashier?.Name,
                    CashierVatIn = _cashier?.INN
                };
                CloseShiftResponse result = await GetValidatedResponse(_kkmServer.CloseShift, request, ct);
                return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber };
            }
            catch (FiscalPrinterException e)
            {
                // Closing when no shift is open gives a null result instead of an exception; any
                // other fiscal printer error code is rethrown.
                if (e.ErrorCode == FiscalPrinterErrorCodes.ShiftIsNotOpen)
                {
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// The cashier details are added by FillRequestFromCashier before sending, and the reply's
        /// check number becomes the receipt number.
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken ct = default)
        {
            PaymentCashRequest request = new(_deviceFilter) { Amount = amount };
            FillRequestFromCashier(request);
            PaymentCashResponse result = await GetValidatedResponse(_kkmServer.PrintWithdrawalReceipt, request, ct);
            return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber };
        }

        /// <summary>
        /// Same flow as CashOutcomeAsync, with a deposit request in place of a withdrawal.
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken ct = default)
        {
            DepositingCashRequest request = new(_deviceFilter) { Amount = amount };
            FillRequestFromCashier(request);
            DepositingCashResponse result = await GetValidatedResponse(_kkmServer.PrintDepositReceipt, request, ct);
            return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber };
        }

        public async Task<FiscalPrinterStatusInfo> GetPrinterStatus()
        {
            // The client is called directly here, so this request carries no license token and the
            // reply's status is not turned into an exception; the session state mapper throws for
            // any state other than closed, open or expired.
            GetDataKktResponse result = await _kkmServer.GetCurrentKKTStatus(new GetDataKktRequest(_deviceFilter), default);
            return new FiscalPrinterStatusInfo
            {
                LastReceiptNumber = result.CheckNumber,
                ShiftNumber = result.SessionNumber,
                ShiftStatus = ToFiscalPrinterShiftStatus(result.Data.SessionState),
                ReceiptDate = null
            };
        }

        public async Task<FiscalPrinterReceiptResult> PrintReceiptAsync(POSReceipt receipt, CancellationToken ct = default)
        {
            // The buyer's e-mail, else phone number, of an electronic receipt is sent as the client
            // address; without electronic receipt data no client information is sent.
            RegisterCheckRequest request = new(_deviceFilter)
            {
                NotPrint = !receipt.Print,
                TypeCheck = ToRegisterCheckType(receipt.ReceiptType),
                DeviceFilter = { TaxVariants = [ToTaxVariantType(receipt.TaxSystemType)] },
                CashierName = _cashier.Name!,
                CashierVatIn = _cashier.INN!,
                ClientAddress = receipt.ElectronicReceiptData?.CustomerEmail ?? receipt.ElectronicReceiptData?.CustomerPhone
            };
            // One check line per receipt item; the mappers accept only Service or GoodsReturn item
            // types, the latter sent as a product, and throw NotSupportedException otherwise,
            // which happens before any card is charged. A bar code is attached only when the good
            // code is non-empty, and every line is marked as fully paid.
            request.CheckStrings = receipt.Items.Select(x => new CheckString
            {
                Register = new CheckStringRegister
                {
                    Name = x.UnitName,
                    Quantity = x.Quantity,
                    SignCalculationObject = ToCalculationItemType(x.ItemType),
                    SignMethodCalculation = PaymentMethodType.Full,
                    GoodCodeData = string.IsNullOrEmpty(x.GoodCode) ? null : new CheckStringRegisterGoodCodeData { BarCode = x.GoodCode },
                    Price = x.UnitPrice,
                    Tax = ToCustomVatRateType(ToCalculationItemType(x.ItemType), _options, receipt.VATSystem),
                    Amount = x.Total
                }
            }).ToList();

            // The sum covers every payment whatever its method, e.g. 300 in cash plus 200 by card
            // gives 500.
            request.ElectronicPayment = receipt.Payments.Sum(x => x.Amount);

            // Becomes true after the first successful terminal charge and decides whether the
            // catch block sends a reversal.
            bool isPaidByCard = false;
            try
            {
                // Each electronic payment is charged on the terminal separately, in list order;
                // other methods are skipped here and only counted in the sum above.
                foreach (POSReceiptPaymentEntry payment in receipt.Payments)
                {
                    if (payment.PaymentMethod != FiscalPrinterPaymentMethods.ElectronicPayment)
                    {
                        continue;
                    }

                    // If this charge fails for the second of two card payments, the first has
                    // already succeeded, so isPaidByCard is true and the reversal below runs; if
                    // the first charge fails, nothing is reversed.
                    await GetValidatedResponse(_kkmServer.PayWithCard, new PayByPaymentCardRequest(_deviceFilter) { Amount = payment.Amount }, ct);
                    isPaidByCard = true;
                }

                // The receipt is registered only after all card charges succeed; its reply is
                // validated like any other command, so a server error here also reaches the
                // reversal below.
                RegisterCheckResponse result = await GetValidatedResponse(async (x, ct) =>
                {
                    var sendReceiptResult = await _kkmServer.PrintReceipt(x, ct);
                    return sendReceiptResult;

                }, request, ct);
                // The fiscal sign is read from the reply's URL; a missing URL becomes an empty
                // string, for which GetRegisterCheckSign returns null.
                return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber, FiscalSign = GetRegisterCheckSign(result.Url ?? string.Empty) };
            }
            catch (Exception)
            {
                if (isPaidByCard)
                {
                    // A single emergency reversal is sent whatever the number of card charges; if
                    // the reversal itself throws, that exception leaves the method in place of the
                    // original one.
                    await GetValidatedResponse(_kkmServer.EmergencyCancelOperation, new EmergencyReversalRequest(_deviceFilter), ct);
                }

                // The original exception is rethrown after the reversal, so callers still see the
                // failure.
                throw;
            }
        }

        public async Task<FiscalPrinterReceiptResult> DepositAsync(POSDepositReceipt receipt, CancellationToken ct = default)
        {
            // A prepayment receipt with one fixed advance line of quantity 1 whose price and
            // amount both equal the deposit; its VAT is chosen as for a service, and only the
            // customer's e-mail, not the phone, is sent as the client address.
            RegisterCheckRequest request = new(_deviceFilter)
            {
                TypeCheck = ToRegisterCheckType(receipt.ReceiptType),
                DeviceFilter = { TaxVariants = [ToTaxVariantType(receipt.TaxSystemType)] },
                CashierName = _cashier.Name!,
                CashierVatIn = _cashier.INN!,
                ClientAddress = receipt.ElectronicReceiptData?.CustomerEmail,
                CheckStrings = [new CheckString
                {
                    Register = new CheckStringRegister
                    {
                        Name = "Аванс",
                        Quantity = 1,
                        SignCalculationObject = CalculationItemType.Payment,
                        SignMethodCalculation = PaymentMethodType.Advance,
                        Price = receipt.DepositAmount,
                        Tax = ToCustomVatRateType(ToCalculationItemType(ItemEntryType.Service), _options, receipt.VATSystem),
                        Amount = receipt.DepositAmount
                    }
                }]
            };

            // As in PrintReceiptAsync, this totals all payments regardless of method.
            request.ElectronicPayment = receipt.Payments.Sum(x => x.Amount);

            bool isPaidByCard = false;
            try
            {
                // Card charging and reversal follow the same order and rules as in
                // PrintReceiptAsync.
                foreach (POSReceiptPaymentEntry payment in receipt.Payments)
                {
                    if (payment.PaymentMethod != FiscalPrinterPaymentMethods.ElectronicPayment)
                    {
                        continue;
                    }

                    await GetValidatedResponse(_kkmServer.PayWithCard, new PayByPaymentCardRequest(_deviceFilter) { Amount = payment.Amount }, ct);
                    isPaidByCard = true;
                }

                RegisterCheckResponse result = await GetValidatedResponse(_kkmServer.PrintReceipt, request, ct);
                return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber, FiscalSign = GetRegisterCheckSign(result.Url ?? string.Empty) };
            }
            catch (Exception)
            {
                if (isPaidByCard)
                {
                    await GetValidatedResponse(_kkmServer.EmergencyCancelOperation, new EmergencyReversalRequest(_deviceFilter), ct);
                }

                throw;
            }
        }

        public async Task<decimal> GetCashInRegisterAsync()
        {
            GetCountersResponse result = await GetValidatedResponse(_kkmServer.GetFiscalStorageCounters, new GetCountersRequest(_deviceFilter), default);
            // Adds the Cash counter of every item the fiscal storage reports, e.g. items with 1000
            // and 250 give 1250; an empty list gives 0.
            return result.Items.Sum(x => x.Cash);
        }

        public async Task<FiscalPrinterReceiptResult> PrintReceiptCorrectionAsync(FiscalPrinterReceiptCorrectionTypes correctionType, FiscalPrinterReceiptCorrectionData correctionData, CancellationToken ct = default)
        {
            // The correction carries the base document's date and number, the reason's enum name
            // as the additional attribute, and the reason mapped to an instruction or self-made
            // correction; no check lines are set and no card is charged.
            RegisterCheckRequest request = new(_deviceFilter)
            {
                CorrectionBaseDate = correctionData.DocumentDate,
                AdditionalAttribute = correctionData.CorrectionReason.ToString(),
                CorrectionBaseNumber = correctionData.DocumentNumber,
                CorrectionType = ToRegisterCheckCorrectionType(correctionData.CorrectionReason),
                TypeCheck = ToRegisterCheckType(correctionType),
                DeviceFilter = { TaxVariants = [ToTaxVariantType(correctionData.VATSystem)] },
                CashierName = _cashier.Name!,
                CashierVatIn = _cashier.INN!
            };
            RegisterCheckResponse result = await GetValidatedResponse(_kkmServer.PrintReceipt, request, ct);
            return new FiscalPrinterReceiptResult { ReceiptNumber = result.CheckNumber, FiscalSign = GetRegisterCheckSign(result.Url ?? string.Empty) };
        }

        public async Task CancelReceiptAsync()
        {
            // Sends the same emergency reversal used after failed card payments, built only from
            // the device filter.
            await GetValidatedResponse(_kkmServer.EmergencyCancelOperation, new EmergencyReversalRequest(_deviceFilter), default);
        }

        /// <summary>
        /// Routes by the sign of the amount: positive prints a deposit, negative a withdrawal, and
        /// zero throws NotSupportedException; each reply's check number becomes the receipt number.
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> PrintTransactionReceiptAsync(POSTransactionReceipt receipt, CancellationToken ct = default)
        {
            // The content must be non-blank, though only the amount and cashier details go into
            // the requests below.
            if (string.IsNullOrWhiteSpace(receipt.Content))
            {
                throw new InvalidOperationException("Transaction receipt content is empty.");
            }

            // only currently supported case
            return receipt.Amount switch
            {
                > 0 => new FiscalPrinterReceiptResult { ReceiptNumber = (await GetValidatedResponse(_kkmServer.PrintDepositReceipt, POSDepositReceipt(receipt), ct)).CheckNumber },
                < 0 => new FiscalPrinterReceiptResult { ReceiptNumber = (await GetValidatedResponse(_kkmServer.PrintWithdrawalReceipt, POSPaymentReceipt(receipt), ct)).CheckNumber },
                _ => throw new NotSupportedException($"Transaction receipt is not supported.")
            };

            // Used for positive amounts: the amount is sent unchanged, and when a cashier is set,
            // its register INN, name and INN are copied onto the request.
            DepositingCashRequest POSDepositReceipt(POSTransactionReceipt receipt)
            {
                var request = new DepositingCashRequest(_deviceFilter) { Amount = receipt.Amount };
                if (_cashier is not null)
                {
                    request.DeviceFilter.InnKkm = _cashier.KkmInn;
                    request.CashierName = _cashier.Name;
                    request.CashierVatIn = _cashier.INN;
                }
                return request;
            }

            // Used for negative amounts: the sign is dropped, so an amount of -150 becomes a
            // withdrawal of 150.
            PaymentCashRequest POSPaymentReceipt(POSTransactionReceipt receipt)
            {
                var request = new PaymentCashRequest(_deviceFilter) { Amount = Math.Abs(receipt.Amount) };
                if (_cashier is not null)
                {
                    request.DeviceFilter.InnKkm = _cashier.KkmInn;
                    request.CashierName = _cashier.Name;
                    request.CashierVatIn = _cashier.INN;
                }
                return request;
            }
        }

        public async Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken ct = default)
        {
            // Looks up the stored receipt by its number through FiscalNumber; the validated reply
            // is discarded and nothing from it is returned.
            await GetValidatedResponse(_kkmServer.GetReceiptDataByNumber, new GetDataCheckRequest(_deviceFilter) { FiscalNumber = receiptNumber }, default);
        }

        /// <summary>
        /// Only forgets the cashier; the client and options are not disposed here.
        /// </summary>
        public void Dispose()
        {
            _cashier = null;
        }

        /// <summary>
        /// Only the three known session states map; any other value throws rather than guessing a
        /// shift status.
        /// </summary>
        private static FiscalPrinterShiftStatus ToFiscalPrinterShiftStatus(SessionState sessionState)
        {
            return sessionState switch
            {
                SessionState.Closed => FiscalPrinterShiftStatus.Closed,
                SessionState.Open => FiscalPrinterShiftStatus.Opened,
                SessionState.Expired => FiscalPrinterShiftStatus.Expired,
                _ => throw new NotSupportedException($"SessionState '{sessionState}' is not supported."),
            };
        }

        /// <summary>
        /// Receipt types outside the four listed fall back to a sale rather than throwing.
        /// </summary>
        private static RegisterCheckType ToRegisterCheckType(FiscalPrinterReceiptTypes receiptType)
        {
            return receiptType switch
            {
                FiscalPrinterReceiptTypes.Sale => RegisterCheckType.Sale,
                FiscalPrinterReceiptTypes.SaleReturn => RegisterCheckType.SaleReturn,
                FiscalPrinterReceiptTypes.ExpenseOrder => RegisterCheckType.ExpenseOrder,
                FiscalPrinterReceiptTypes.ReceivedOrder => RegisterCheckType.ReceivedOrder,
                _ => RegisterCheckType.Sale
            };
        }

        /// <summary>
        /// Any correction type other than the two listed is sent as a sale correction.
        /// </summary>
        private static RegisterCheckType ToRegisterCheckType(FiscalPrinterReceiptCorrectionTypes receiptCorrectionType)
        {
            return receiptCorrectionType switch
            {
                FiscalPrinterReceiptCorrectionTypes.SaleCorrect => RegisterCheckType.SaleCorrect,
                FiscalPrinterReceiptCorrectionTypes.SaleReturnCorrect => RegisterCheckType.SaleReturnCorrect,
                _ => RegisterCheckType.SaleCorrect
            };
        }

        /// <summary>
        /// Any tax system not listed maps to Base.
        /// </summary>
        private static TaxVariantType ToTaxVariantType(FiscalPrinterTaxSystemTypes taxSystemType)
        {
            return taxSystemType switch
            {
                FiscalPrinterTaxSystemTypes.SimplifiedIncome => TaxVariantType.SimplifiedIncome,
                FiscalPrinterTaxSystemTypes.SimplifiedIncomeOutcome => TaxVariantType.SimplifiedIncomeOutcome,
                FiscalPrinterTaxSystemTypes.Imputation => TaxVariantType.Imputation,
                FiscalPrinterTaxSystemTypes.ESHN => TaxVariantType.ESHN,
                FiscalPrinterTaxSystemTypes.Patent => TaxVariantType.Patent,
                _ => TaxVariantType.Base
            };
        }

        /// <summary>
        /// Picks the VAT rate for one check line. With OverrideVat, the configured integer for
        /// goods or services decides and vatSystem is ignored; without it, vatSystem decides and
        /// itemType is ignored.
        /// </summary>
        private static VatRateType ToCustomVatRateType(CalculationItemType itemType, KkmServerOptions options, FiscalPrinterVATSystem vatSystem = FiscalPrinterVATSystem.Vat0)
        {
            VatRateType ToVatRateType(int value)
            {
                // Accepts only the listed integers, e.g. a configured GoodsVat of 20 gives Vat20
                // and -1 gives None, while 18 throws NotSupportedException.
                return value switch
                {
                    -1 => VatRateType.None,
                    0 => VatRateType.Vat0,
                    10 => VatRateType.Vat10,
                    20 => VatRateType.Vat20,
                    110 => VatRateType.Vat110,
                    120 => VatRateType.Vat120,
                    _ => throw new NotSupportedException($"VAT rate '{value}' is not supported.")
                };
            }

            // если в конфиге указано переопределять НДС -Vat
            if (options.OverrideVat)
            {
                // Goods and services each take their own configured rate; any other item type
                // throws.
                return itemType switch
                {
                    CalculationItemType.Product => ToVatRateType(options.GoodsVat),
                    CalculationItemType.Service => ToVatRateType(options.ServiceVat),
                    _ => throw new NotSupportedException($"ItemEntryType '{itemType}' is not supported.")
                };
            }

            // Without the override, every line of a receipt gets the same rate from the receipt's
            // VAT system; the default parameter makes that Vat0 when none is passed.
            return vatSystem switch
            {
                FiscalPrinterVATSystem.Vat20 => VatRateType.Vat20,
                FiscalPrinterVATSystem.Vat10 => VatRateType.Vat10,
                FiscalPrinterVATSystem.Vat0 => VatRateType.Vat0,
                FiscalPrinterVATSystem.None => VatRateType.None,
                FiscalPrinterVATSystem.Vat120 => VatRateType.Vat120,
                FiscalPrinterVATSystem.Vat110 => VatRateType.Vat110,
                _ => throw new NotSupportedException($"FiscalPrinterVATSystem '{vatSystem}' is not supported.")
            };
        }

        /// <summary>
        /// Only Instruction maps to its own type; every other reason is sent as a self-made
        /// correction.
        /// </summary>
        private static RegisterCheckCorrectionType ToRegisterCheckCorrectionType(FiscalPrinterCorrectionReasons correctionReason)
        {
            return correctionReason switch
            {
                FiscalPrinterCorrectionReasons.Instruction => RegisterCheckCorrectionType.Instruction,
                _ => RegisterCheckCorrectionType.SelfMade
            };
        }

        /// <summary>
        /// Each listed payment type has a fixed server equivalent; an unlisted one throws
        /// NotSupportedException.
        /// </summary>
        private static PaymentMethodType ToPaymentMethodType(FiscalPrinterPaymentTypes paymentType)
        {
            return paymentType switch
            {
                FiscalPrinterPaymentTypes.Cash => PaymentMethodType.Cash,
                FiscalPrinterPaymentTypes.ElectronicPayment => PaymentMethodType.Electrically,
                FiscalPrinterPaymentTypes.Prepaid => PaymentMethodType.PreSettlement,
                FiscalPrinterPaymentTypes.Credit => PaymentMethodType.Post,
                FiscalPrinterPaymentTypes.CreditCard => PaymentMethodType.PaymentInCash,
                FiscalPrinterPaymentTypes.BonusPoints => PaymentMethodType.BonusPoints,
                FiscalPrinterPaymentTypes.Other => PaymentMethodType.CashlessPayment,
                _ => throw new NotSupportedException($"FiscalPrinterPaymentTypes '{paymentType}' is not supported.")
            };
        }

        /// <summary>
        /// Goods returns are sent as products and services as services; every other entry type
        /// throws NotSupportedException, so a receipt holding one fails while its check lines are
        /// built.
        /// </summary>
        private static CalculationItemType ToCalculationItemType(ItemEntryType itemType)
        {
            return itemType switch
            {
                ItemEntryType.Service => CalculationItemType.Service,
                ItemEntryType.GoodsReturn => CalculationItemType.Product,
                _ => throw new NotSupportedException($"ItemEntryType '{itemType}' is not supported.")
            };
        }

        /// <summary>
        /// Checks an EAN-13 code: over the first twelve digits, even positions weigh 1 and odd
        /// positions 3; e.g. 123456789012 sums to 26 + 66 = 92, so the check digit must be (10 - 2)
        /// % 10 = 8.
        /// </summary>
        private bool IsEan13(string ean)
        {
            // Проверяем только цифры
            if (!ean.All(char.IsDigit))
                return false;

            // Проверяем, что строка имеет длину 13
            if (ean.Length != 13)
                return false;

            // Вычисляем контрольное число (последняя цифра)
            int sum = 0;
            for (int i = 0; i < 12; i++)
            {
                int digit = int.Parse(ean[i].ToString());
                sum += (i % 2 == 0) ? digit : digit * 3;
            }

            // The outer modulo turns a remainder of 0 into check digit 0 instead of 10.
            int calculatedCheckDigit = (10 - (sum % 10)) % 10;
            int providedCheckDigit = int.Parse(ean[12].ToString());

            return calculatedCheckDigit == providedCheckDigit;
        }

        /// <summary>
        /// Reads the fiscal sign from the receipt URL's query, trying "fiscalSign" before "fp"; the
        /// first non-blank value wins, and without one the sign is null.
        /// </summary>
        private string GetRegisterCheckSign(string url)
        {
            try
            {
                // An empty or relative URL makes the Uri constructor throw; the catch below logs
                // it and returns null, so a missing sign never fails the receipt.
                var uri = new Uri(url);
                // HttpUtility decodes the query values, so percent-encoded signs come back
                // decoded.
                NameValueCollection queryParams = HttpUtility.ParseQueryString(uri.Query);
                foreach (string key in new string[] { "fiscalSign", "fp" })
                {
                    var value = queryParams[key];
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while parsing RegisterCheck Sign from URL: {Url}", url);
                return null;
            }
        }

        /// <summary>
        /// Returns the sub-licensing token, preferring the cached file and fetching a new one from
        /// the license server only when the file is missing, blank, malformed or expired.
        /// </summary>
        private async Task<string> GetLicenseToken(CancellationToken ct)
        {
            // The path depends on the process's current directory, so a different working
            // directory finds no cache and fetches anew.
            var licenseFile = Path.Combine(Environment.CurrentDirectory, "kkm_license.txt");

            // if license exists
            if (File.Exists(licenseFile))
            {
                var license = await File.ReadAllTextAsync(licenseFile, ct);
                if (!string.IsNullOrWhiteSpace(license))
                {
                    // The cache holds INN, token and expiry separated by semicolons; any other
                    // field count is treated as no cache.
                    var items = license.Split(';');
                    // An expiry that IsExpired cannot parse counts as not expired, so such a
                    // cached token keeps being used.
                    if (items.Length == 3 && !IsExpired(items[2]))
                    {
                        _logger.LogTrace("KKM License was found in '{licenseFile}.", licenseFile);
                        return items[1];
                    }
                }
            }

            // if license not exists or expired - fetch
            _logger.LogDebug("KKM License. Fetching new license from the server {server}...", _options.LicenseServerUrl);

            // Without a license server URL there is no fallback, so a missing or expired cache
            // ends in InvalidOperationException.
            string licenseServerUrl = !string.IsNullOrWhiteSpace(_options.LicenseServerUrl)
                ? _options.LicenseServerUrl
                : throw new InvalidOperationException("KKM License server URL is not specified.");

            // get INN from the syncer first (if possible)
            string inn = string.Empty;
            // The INN is taken from the device list entry whose number equals the filter's device
            // number; any failure there, including no match, falls back to the configured INN, and
            // only when that is blank does the method throw.
            try
            {
                ListDevicesResponse devices = await _kkmServer.GetDeviceList(new ListDevicesRequest(_deviceFilter), ct);
                var response = devices.Units.Where(x => x.NumDevice == _deviceFilter.DeviceNumber)
                    .FirstOrDefault();
                inn = response?.Inn ?? throw new InvalidOperationException($"KKM License. INN for device with number '{_deviceFilter.DeviceNumber}' not found in the device list.");
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "KKM License. Failed to get INN from the device list.");
                if (!string.IsNullOrWhiteSpace(_options.KkmInn))
                {
                    inn = _options.KkmInn;
                }
                else
                {
                    throw new InvalidOperationException("KKM License. INN is required in the configuration file or in the device list to get a license token.");
                }
            }

            // get license from the server
            Uri url = new(licenseServerUrl + "?inn=" + inn);
            string token;
            string expirationDate;
            int status;
            // Every failure in this block, including a non-success HTTP status, a missing JSON
            // property or a wrong JSON type, is rethrown below as one InvalidOperationException
            // with the cause as inner exception.
            try
            {
                using var httpClient = new HttpClient();
                var response = await httpClient.GetAsync(url, ct);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException($"KKM License. Status code: {response.StatusCode}");
                }
                using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // The reply must be a JSON object with a numeric status and string token and
                // expired fields.
                status = json.RootElement.GetProperty("status").GetInt32();
                token = json.RootElement.GetProperty("token").GetString() ?? throw new InvalidOperationException($"Token not found.");
                expirationDate = json.RootElement.GetProperty("expired").GetString() ?? throw new InvalidOperationException($"Expiration date not found.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"KKM License server error. Failed to get license token.", ex);
            }

            // Status and expiry are checked only after parsing succeeded; neither failure is
            // cached, so the next call asks the server again.
            if (status != 1)
            {
                throw new InvalidOperationException($"KKM License server error. License not found.");
            }
            else if (IsExpired(expirationDate))
            {
                throw new InvalidOperationException($"KKM License server error. License is expired.");
            }

            // Overwrites the cache in the same three-field layout read above, so later calls skip
            // the server until the expiry passes.
            await File.WriteAllTextAsync(licenseFile, $"{inn};{token};{expirationDate}", ct);
            _logger.LogDebug("KKM License was successfully fetched from the server and saved to '{licenseFile}'.", licenseFile);
            return token;
        }

        /// <summary>
        /// A date counts as expired once it is earlier than the current UTC time plus three hours;
        /// e.g. at 09:00 UTC anything before 12:00 that day is expired. Text that DateTime.TryParse
        /// rejects under the current culture counts as not expired.
        /// </summary>
        internal static bool IsExpired(string expirationDate)
        {
            if (DateTime.TryParse(expirationDate, out DateTime date))
            {
                return date < DateTime.UtcNow.AddHours(3);
            }

            return false;
        }

        /// <summary>
        /// Turns every status except Ok into an exception; only the known server error texts (a
        /// short payment, a shift already open, a shift not open) are mapped to a
        /// FiscalPrinterException code, and any other error text becomes a NotSupportedException
        /// that carries the raw message.
        /// </summary>
        private TResponse ValidateResponse<TResponse>(TResponse response)
            where TResponse : IKkmResponse
        {
            _logger.LogDebug("KKM command: '{Command}'. Id: '{CommandId}'. Validation...", response.Result.Command, response.Result.CommandId);
            // Run and NotRun mean the command has not finished; on this path they throw rather
            // than wait.
            switch (response.Result.Status)
            {
                case ResponseStatus.Ok:
                    return response;
                case ResponseStatus.Run:
                    throw new InvalidOperationException($"KKM command: '{response.Result.Command}'. Id: '{response.Result.CommandId}'. Is already running.");
                case ResponseStatus.NotRun:
                    throw new InvalidOperationException($"KKM command: '{response.Result.Command}'. Id: '{response.Result.CommandId}'. Has not started yet.");
                case ResponseStatus.NotFound:
                    throw new InvalidOperationException($"KKM command: '{response.Result.Command}'. Id: '{response.Result.CommandId}'. Device is not found.");
                case ResponseStatus.Error:
                    // An Error status without error text throws InvalidOperationException before
                    // any matching.
                    var error = response.Result.Error ?? throw new InvalidOperationException($"KKM command: '{response.Result.Command}'. Id: '{response.Result.CommandId}'. Error is not specified.");
                    // Matching is on the server's message text, case-insensitively; if the wording
                    // of a message changes, the error falls through to NotSupportedException and
                    // callers that react to its code no longer see it.
                    var errorCode = error.Contains("Сумма указанных оплат меньше", StringComparison.OrdinalIgnoreCase) ? FiscalPrinterErrorCodes.AmountToBeClosedEqualToZero
                        : error.Contains("Смена уже открыта", StringComparison.OrdinalIgnoreCase) ? FiscalPrinterErrorCodes.ShiftIsAlreadyOpen
                        : error.Contains("Смена не открыта", StringComparison.OrdinalIgnoreCase) ? FiscalPrinterErrorCodes.ShiftIsNotOpen
                        : throw new NotSupportedException($"KKM command: '{response.Result.Command}'. Id: '{response.Result.CommandId}'. Error: {response.Result.Error}");
                    // The first matching text decides the code, in the order listed above.
                    throw new FiscalPrinterException(errorCode);
                default:
                    throw new NotSupportedException($"KKM command: '{response.Result.Command}'. Id: '{response.Result.CommandId}'. Response status '{response.Result.Status}' is not supported.");
            }
        }

        /// <summary>
        /// Runs one command end to end: attaches the license token when enabled, sends the request
        /// and returns the reply only if ValidateResponse accepts it.
        /// </summary>
        private async Task<TResponse> GetValidatedResponse<TResponse, TRequest>(
            Func<TRequest, CancellationToken, Task<TResponse>> makeRequest,
            TRequest request,
            CancellationToken ct)
            where TResponse : IKkmResponse
            where TRequest : IKkmRequest
        {
            // The token is fetched before every call, which reads the cache file each time and may
            // contact the license server.
            if (_options.UseLicenseServer)
            {
                string token = await GetLicenseToken(ct);
                request.KeySubLicensing = token;
            }
            // Exceptions from the client itself propagate unchanged; only replies reach
            // validation.
            TResponse response = await makeRequest(request, ct);
            return ValidateResponse(response);
        }

        /// <summary>
        /// Waits for the command's final reply through GetResponseAsync, polling the server, and
        /// then validates it the same way as GetValidatedResponse.
        /// </summary>
        private async Task<TResponse> GetValidatedResponseAsync<TResponse, TRequest>(
            Func<TRequest, CancellationToken, Task<TResponse>> makeRequest,
            TRequest request,
            CancellationToken ct)
            where TResponse : class, IKkmResponse
            where TRequest : class, IKkmRequest
        {
            TResponse response = await GetResponseAsync(makeRequest, request, ct);
            return ValidateResponse(response);
        }

        private async Task<TResponse> GetResponseAsync<TResponse, TRequest>(
            Func<TRequest, CancellationToken, Task<TResponse>> makeRequest,
            TRequest request,
            CancellationToken ct)
            where TResponse : class, IKkmResponse
            where TRequest : class, IKkmRequest
        {
            if (_options.UseLicenseServer)
            {
                string token = await GetLicenseToken(ct);
                request.KeySubLicensing = token;
            }

            // Up to 30 polls two seconds apart, so waiting lasts about a minute at most before
            // giving up.
            int attempts = 30;
            int delay = 2;
            // A timeout of 1 is set on the request before sending; from the first reply only the
            // command id is used for polling, and its status is not validated.
            request.Timeout = 1;
            TResponse response = await makeRequest(request, ct);
            _logger.LogDebug("KKM command: '{Command}'. Id: '{CommandId}'. Async status checking... Attempts: {Attempts}. Delay: {Delay}.", response.Result.Command, response.Result.CommandId, attempts, delay);
            // The status request carries only the command id of the first reply.
            var statusRequest = new GetResultRequest { CommandId = response.Result.CommandId };
            var checkResult = await CheckStatusAsync(statusRequest, attempts);
            if (checkResult is null)
            {
                throw new InvalidOperationException($"KKM command: '{response.Result.Command}', Id: '{response.Result.CommandId}'. Exceeded the maximum number of attempts for status checking.");
            }
            return checkResult;

            async Task<TResponse?> CheckStatusAsync(GetResultRequest request, int attempts)
            {
                // Attempts run down from 30 by one per poll; reaching zero returns null, which the
                // caller turns into an InvalidOperationException.
                if (attempts <= 0)
                {
                    return null;
                }


                try
                {
                    var response = await _kkmServer.CheckCommandStatus<TResponse>(request, ct);
                    // Both the outer poll status and the status of the wrapped command reply are
                    // checked; only when neither is Run or NotRun is the wrapped reply
                    // taken as final, whatever its status.
                    if (response.Result.Status == ResponseStatus.Run || response.Result.Status == ResponseStatus.NotRun)
                    {
                        // skip
                    }
                    else switch (response.Data.Result.Status)
                        {
                            case ResponseStatus.Run:
                            case ResponseStatus.NotRun:
                                // skip
                                break;
                            default:
                                // The wrapped reply is returned even with an Error or NotFound
                                // status; GetValidatedResponseAsync turns those into exceptions.
                                return response.Data;
                        }
                }
                catch (Exception e)
                {
                    // A failed poll is logged and counted as a used attempt rather than ending the
                    // wait.
                    _logger.LogError(e, "KKM command: '{Command}'. Id: '{CommandId}'. Error while checking status.", response.Result.Command, response.Result.CommandId);
                }

                attempts--;
                // The delay honours the token, so cancellation throws here and stops polling; each
                // retry recurses once, at most 30 levels deep.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                return await CheckStatusAsync(request, attempts);
            }
        }
    }
}
