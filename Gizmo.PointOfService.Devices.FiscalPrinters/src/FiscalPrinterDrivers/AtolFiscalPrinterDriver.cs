using Atol.Drivers10.Fptr;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Gizmo.PointOfService.Models;
using Gizmo.PointOfService.Enums;
using Gizmo.PointOfService.Devices.Interfaces;
using Gizmo.PointOfService.Devices.FiscalPrinters.VAT;

using static Gizmo.PointOfService.Enums.FiscalPrinterCodesResources;
using Gizmo.PointOfService.Enums.FiscalPrinters;


namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    /// <summary>
    /// Драйвер для работы с фискальными печатыми устройствами производителя ООО "АТОЛ" на основе библиотеки "АТОЛ™ Драйвер ККТ"
    /// </summary>
    public partial class AtolFiscalPrinterDriver : BaseFiscalPrinterDriver, IPOSFiscalPrinterDriver, IDisposable
    {
        private IFptr _driver;

        private readonly IVatManager _vatManager;

        public AtolFiscalPrinterDriver(ILogger<AtolFiscalPrinterDriver> logger) : base(logger)
        {
            _vatManager = new VatManager();
        }

        public async Task ConnectAsync(FiscalPrinterCashier cashier, CancellationToken cancellationToken = default)
        {
            await SetCashierAsync(cashier);

            if (_driver is null)
                _driver = new Fptr();
            else if (_driver.isOpened())
                return;

            //Пытаемся установить соединение с устройством несколько раз
            for (var attempt = 0; attempt <= 10; attempt++)
            {
                // The pause comes before every attempt, including the first, so a successful first
                // open still costs half a second.
                await Task.Delay(500);

                // The blocking native open runs on a worker thread; the token only prevents the
                // work from starting and does not interrupt an open already in progress.
                await Task.Run(() => _driver.open(), cancellationToken);

                if (_driver.isOpened()) return;
            }

            // Reached only after all 11 attempts fail; later ConnectAsync calls retry the open with
            // the same instance.
            throw new Exception(_driver.errorDescription());
        }

        public Task DisconnectAsync()
        {
            // Both calls dereference _driver directly, so DisconnectAsync requires a prior
            // ConnectAsync. The field is reset afterwards, so a later ConnectAsync creates a new
            // instance.
            _driver.close();
            _driver.destroy();
            _driver = null;

            return Task.CompletedTask;
        }

        public Task<bool> GetConnectionState()
        {
            // Any exception from the native call is swallowed and reported as "not connected", so
            // callers never see a failure from this check.
            try
            {
                if (_driver is null) return Task.FromResult(false);

                return Task.FromResult(_driver.isOpened());
            }
            catch { }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Открытие смена
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> OpenShiftAsync(CancellationToken cancellationToken = default)
        {
            // Any document left open or unfinished is completed or cancelled first, because the
            // device accepts only one open document at a time.
            await CheckDocumentClosedAsync(cancellationToken);

            // Пробивает чек на выбранном кассире
            _driver.setParam(65696, 0);

            // Opening and immediately closing an empty receipt is what makes the device open the
            // shift; no shift-open report call is made here.
            _driver.openReceipt();

            _driver.closeReceipt();

            // Polls every 100 ms until the device confirms the document is closed.
            // Cancellation only ends the wait early, and the results below may then belong to an
            // unfinished document.
            while (_driver.checkDocumentClosed() < 0 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(100);
            }

            // The counters are read after the close so they reflect the document just produced.
            return new FiscalPrinterReceiptResult
            {
                DocumentNumber = (int)_driver.getParamInt(FPTR_LIBFPTR_PARAM_DOCUMENTS_COUNT),
                ShiftNumber = _driver.getParamString(FPTR_LIBFPTR_PARAM_SHIFT_NUMBER),
                FiscalSign = _driver.getParamString(FPTR_LIBFPTR_PARAM_FISCAL_SIGN)
            };
        }

        /// <summary>
        /// Закрытие смена
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> CloseShiftAsync(CancellationToken cancellationToken = default)
        {
            // CheckDocumentClosedAsync always ends by cancelling any open receipt, so nothing
            // half-built survives into the shift close.
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // Пробивает чек на выбранном кассире
            _driver.setParam(65696, 0);

            _driver.openReceipt();
            _driver.cancelReceipt();

            // The report parameters are set after the receipt opened above is cancelled, and
            // report() must run before closeReceipt for them to apply.
            _driver.setParam(8047, "Z - отчет");
            _driver.setParam(8031, 0);
            _driver.setParam(8030, 1);
            _driver.setParam(8048, 0);

            _driver.setParam(FPTR_LIBFPTR_PARAM_REPORT_TYPE, FPTR_LIBFPTR_RT_CLOSE_SHIFT);
            _driver.report();

            _driver.closeReceipt();

            while (_driver.checkDocumentClosed() < 0 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(100);
            }

            return new FiscalPrinterReceiptResult
            {
                DocumentNumber = (int)_driver.getParamInt(FPTR_LIBFPTR_PARAM_DOCUMENTS_COUNT),
                ShiftNumber = _driver.getParamString(FPTR_LIBFPTR_PARAM_SHIFT_NUMBER),
                FiscalSign = _driver.getParamString(FPTR_LIBFPTR_PARAM_FISCAL_SIGN)
            };
        }

        /// <summary>
        /// Внесение денег в кассу
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> CashIncomeAsync(decimal amount, CancellationToken cancellationToken = default)
        {
            // The same clear-then-check sequence is used before every printed document; the order
            // matters because the status check can trigger a second clearing pass.
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // Пробивает чек на выбранном кассире
            _driver.setParam(65696, 0);

            _driver.openReceipt();

            // Параметры кассовой операции (обязательные)
            _driver.setParam(1021, "Кассир /" + CashierName + "/"); // Кассир
            _driver.setParam(1203, CashierINN);                     // ИНН кассира
            // The amount is converted from decimal to double because the driver API takes doubles;
            // fractions of a kopeck may not survive exactly.
            _driver.setParam(65608, (double)amount);                // Сумма операции (обязательный)

            // Внесение денег в кассу
            _driver.setParam(1212, 4);
            // The tags above must be set before cashIncome(), which consumes the parameters
            // currently pending on the driver.
            _driver.setParam(1760, 1);
            _driver.cashIncome();

            // Закрытие чека
            _driver.closeReceipt();

            while (_driver.checkDocumentClosed() < 0 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(100);
            }

            return new FiscalPrinterReceiptResult
            {
                DocumentNumber = (int)_driver.getParamInt(FPTR_LIBFPTR_PARAM_DOCUMENTS_COUNT),
                ShiftNumber = _driver.getParamString(FPTR_LIBFPTR_PARAM_SHIFT_NUMBER),
                FiscalSign = _driver.getParamString(FPTR_LIBFPTR_PARAM_FISCAL_SIGN)
            };
        }

        /// <summary>
        /// Выплата денег из кассы
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> CashOutcomeAsync(decimal amount, CancellationToken cancellationToken = default)
        {
            // The withdrawal mirrors CashIncomeAsync; only tag 1212 and the final driver call
            // differ.
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // Пробивает чек на выбранном кассире
            _driver.setParam(65696, 0);

            _driver.openReceipt();

            // Параметры кассовой операции (обязательные)
            _driver.setParam(1021, "Кассир /" + CashierName + "/"); // Кассир
            _driver.setParam(1203, CashierINN);                     // ИНН кассира
            _driver.setParam(65608, (double)amount);                  // Сумма операции (обязательный)

            // Выплата денег из кассы
            _driver.setParam(1212, 5);
            // Must come after the amount and cashier tags, since cashOutcome() uses whatever
            // parameters are pending at the time of the call.
            _driver.setParam(1760, 1);
            _driver.cashOutcome();

            // Закрытие чека
            _driver.closeReceipt();

            while (_driver.checkDocumentClosed() < 0 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(100);
            }

            return new FiscalPrinterReceiptResult
            {
                DocumentNumber = (int)_driver.getParamInt(FPTR_LIBFPTR_PARAM_DOCUMENTS_COUNT),
                ShiftNumber = _driver.getParamString(FPTR_LIBFPTR_PARAM_SHIFT_NUMBER),
                FiscalSign = _driver.getParamString(FPTR_LIBFPTR_PARAM_FISCAL_SIGN)
            };
        }

        public void Dispose()
        {
            // Only closes the connection; unlike DisconnectAsync it does not destroy the driver
            // instance.
            _driver?.close();
            GC.SuppressFinalize(this);
        }

        #region Отправка данных на фискальник

        /// <summary>
        /// Отправка данных кассира
        /// </summary>
        public override Task SendCashierDataAsync()
        {
            // These values are only queued on the driver and take effect with the next operation
            // that consumes parameters.
            _driver.setParam(65618, CashierName);
            _driver.setParam(1021, "Кассир /" + CashierName + "/"); // Кассир
            _driver.setParam(1203, CashierINN);                     // ИНН кассира

            return Task.CompletedTask;
        }

        #endregion

        #region Открытие/Закрытие чека/Аннулирование

        /// <summary>
        /// Other report types fall through the switch and print nothing, with no error.
        /// </summary>
        public async Task PrintReportAsync(FilscalPrinterReportTypes reportType, CancellationToken cancellationToken = default)
        {
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            switch (reportType)
            {
                case FilscalPrinterReportTypes.XReport:
                    {
                        _driver.setParam(FPTR_LIBFPTR_PARAM_REPORT_TYPE, FPTR_LIBFPTR_RT_X);
                        _driver.report();

                        break;
                    }
                case FilscalPrinterReportTypes.ZReport:
                    {
                        _driver.setParam(FPTR_LIBFPTR_PARAM_REPORT_TYPE, FPTR_LIBFPTR_RT_CLOSE_SHIFT);
                        _driver.report();

                        break;
                    }
            }
        }

        /// <summary>
        /// Открытие чека
        /// </summary>
        public async Task OpenReceiptAsync(FiscalPrinterOpenReceiptData openReceiptData, CancellationToken cancellationToken = default)
        {
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // Принтер проверен на готовность, теперь можно печатать документ

            // Пробивает чек на выбранном кассире
            _driver.setParam(65696, 0);

            // Параметры кассовой операции (обязательные)
            _driver.setParam(1021, "Кассир /" + CashierName + "/"); // Кассир
            _driver.setParam(1203, CashierINN);                     // ИНН кассира

            // The buyer's contact (tag 1008) is sent only when the receipt goes to the buyer electronically.
            if (openReceiptData.ElectronicReceiptData != null)
            {
                _driver.setParam(1057, 1);           // Выводить на экран покупателя + Оператор проверки чека

                // Согласно 54-ФЗ и 161-ФЗ для возможности поиска чека оперативно-розыскными мероприятиями
                // необходимо передавать значения Тега 1008 "Номер телефона или электронный адрес покупателя"
                _driver.setParam(1008, openReceiptData.ElectronicReceiptData.CustomerEmail ?? openReceiptData.ElectronicReceiptData.CustomerPhone);
            }

            // Для печати чека коррекции так-же как и обычного чека
            // достаточно передать Тэг 1173 со значением "1". То-есть данный тэг выдумывать не нужно
            // Тэг в официальной документации есть и пока он принимает значения от 0 до 2.
            if (openReceiptData.ReceiptCorrectionType.HasValue)
            {
                // 1173 - Тип коррекции
                // 0 = ручная по самостоятельно принятому решению
                // 1 = ручная по предписанию контролирующего органа.
                _driver.setParam(1173, "1"); // Тип коррекции;
            }

            // Tag 1054 is the receipt operation type. Unrecognised receipt types fall back to 1,
            // the same value as Sale.
            switch (openReceiptData.ReceiptType)
            {
                case FiscalPrinterReceiptTypes.Sale:
                    {
                        _driver.setParam(1054, FPTR_LIBFPTR_RECEIPT_SELL);

                        break;
                    }
                case FiscalPrinterReceiptTypes.SaleRefund:
                    {
                        _driver.setParam(1054, FPTR_LIBFPTR_RECEIPT_SELL_RETURN);

                        break;
                    }
                case FiscalPrinterReceiptTypes.InComing:
                    {
                        _driver.setParam(1054, 3);

                        break;
                    }
                case FiscalPrinterReceiptTypes.InComingRefund:
                    {
                        _driver.setParam(1054, 4);

                        break;
                    }
                case FiscalPrinterReceiptTypes.OutComing:
                    {
                        _driver.setParam(1054, 5);

                        break;
                    }
                case FiscalPrinterReceiptTypes.OutComingRefund:
                    {
                        _driver.setParam(1054, 6);

                        break;
                    }
                default:
                    {
                        _driver.setParam(1054, FPTR_LIBFPTR_RECEIPT_SELL);

                        break;
                    }
            }

            // This is the only openReceipt in this method; tag 1054 and the correction tag take
            // effect on this call.
            _driver.openReceipt();

            // The tax system, operator login and agent tags must follow the open so they attach to
            // this receipt.
            await SetReceiptPropertiesAsync(openReceiptData.TaxSystemType);
        }

        private async Task SetReceiptPropertiesAsync(FiscalPrinterTaxSystemTypes taxSystemType)
        {
            // Operator login is done after tag 1055 so that the tax system is registered together
            // with the cashier session.
            _driver.setParam(1055, GetTaxSystemTypeOrdinal(taxSystemType));
            _driver.operatorLogin();

            // Параметры кассовой операции (протокол ККМ)
            if (CurrentSettings.SaleType.KassaType == KassaTypes.AgentOfTheSellerOfGoods)
            {
                //tag1222
                SendTag(FiscalPrinterTags.BankAgentPaymentType, FiscalPrinterCodesResources.BankAgentPaymentTypes[CurrentSettings.SaleType.BankAgentPaymentType].Substring(3));
                //tag1223
                SendTag(FiscalPrinterTags.PaymentSubjectProperties, FiscalPrinterCodesResources.PaymentOperatorProperties[CurrentSettings.SaleType.PaymentOperatorProperties].Substring(3));
                //tag1224
                SendTag(FiscalPrinterTags.PaymentSubjectDepositOperatorINN, CurrentSettings.SaleType.InnPaymentOperator);
                //tag1225
                SendTag(FiscalPrinterTags.PaymentSubjectDepositOperatorName, CurrentSettings.SaleType.NamePaymentOperator);

                // Only payment types 0 and 1 send an operation tag, and each picks it from the
                // same BankAgentSubAgentOperations table using a different settings key.
                if (CurrentSettings.SaleType.BankAgentPaymentType == 0)
                {
                    SendTag(FiscalPrinterTags.BankAgentOperation, FiscalPrinterCodesResources.BankAgentSubAgentOperations[CurrentSettings.SaleType.BankPaymentOperationType]);
                }

                if (CurrentSettings.SaleType.BankAgentPaymentType == 1)
                {
                    SendTag(FiscalPrinterTags.SubAgentServicesOperation, FiscalPrinterCodesResources.BankAgentSubAgentOperations[CurrentSettings.SaleType.SubAgentServicesOperation]);
                }
            }

            if (CurrentSettings.SaleType.PaymentSubjectCommodityCode.HasValue)
            {
                // tag1262
                SendTag(FiscalPrinterTags.PaymentSubjectCommodityCode, CurrentSettings.SaleType.PaymentSubjectCommodityCode.Value.ToString());
            }

            if (CurrentSettings.SaleType.ReceiptAttribute.HasValue)
            {
                //tag 1084
                SendTag(FiscalPrinterTags.ReceiptAttribute, CurrentSettings.SaleType.ReceiptAttribute.Value.ToString());
            }
        }

        /// <summary>
        /// Печать строки товара
        /// </summary>
        public async Task PrintReceiptPositionLineAsync(POSReceiptItemEntry positionLine, FiscalPrinterTaxSystemTypes taxSyemType)
        {
            // Error results fetched in this method are never checked; only a failed registration()
            // raises an exception.
            await GetErrorMessageAsync();

            _driver.setParam(65633, (double)positionLine.Quantity);  // Кол-во товара
            _driver.setParam(65610, positionLine.UnitName);             // Наименование товара

            // This overrides tag 1055 only for positions with no VAT, using the tax system from
            // the settings rather than the one passed in.
            if (positionLine.TaxVatType.Type == TaxVatRateTypes.Ndsno) 
            _driver.setParam(1055, FiscalPrinterCodesResources.FiscalPrinterTaxSystemTypes[CurrentSettings.SaleType.TaxSystemType].Substring(3));

            // После установки договора необходимо отобразить совместно с наименованием товара, если в КТТ применяется УСН
            if ((taxSyemType == FiscalPrinterTaxSystemTypes.KSN) && CurrentSettings.SaleType.KassaType == KassaTypes.AgentOfTheSellerOfGoods)
            {
                // Agent details are folded into the printed name only for the KSN tax system with
                // an agent-type register, for example "Coffee # Агент продавца товара: X ИНН
                // Агента: 123 Себест.: 10.50".
                _driver.setParam(1030, positionLine.UnitName + " # Агент продавца товара: " + CurrentSettings.SaleType.Agent.Name
                    + " ИНН Агента: " + CurrentSettings.SaleType.Agent.INN + " Себест.: " + positionLine.OriginalPrice.ToString("F2")); // Наименование товара
            }
            else
            {
                _driver.setParam(1030, positionLine.UnitName); // Наименование товара
            }

            // Tag 1163 is set only when the position carries a mark; empty or null marks are
            // skipped.
            if (!String.IsNullOrEmpty(positionLine.Mark))
            {
                _driver.setParam(2108, 0); // По умолчанию
                _driver.setParam(1163, positionLine.Mark); // Код товара
            }

            SendTag(FiscalPrinterTags.PaymentType, FiscalPrinterCodesResources.PaymentType[CurrentSettings.SaleType.PaymentType]);
            SendTag(FiscalPrinterTags.PaymentItem, FiscalPrinterCodesResources.PaymentItem[CurrentSettings.SaleType.PaymentItem]);

            if (!String.IsNullOrEmpty(CurrentSettings.SaleType.InnManufacturer))
            {
                SendTag(FiscalPrinterTags.ManufacturerINN, CurrentSettings.SaleType.InnManufacturer);
            }

            // The country code is sent only together with an importer INN.
            if (!String.IsNullOrEmpty(CurrentSettings.SaleType.InnImporter))
            {
                SendTag(FiscalPrinterTags.ImporterINN, CurrentSettings.SaleType.InnImporter);

                SendTag(FiscalPrinterTags.CountryCode, CurrentSettings.SaleType.Alpha3CountryCodeProduct);
            }

            if (CurrentSettings.SaleType.PaymentSubjectCommodityCode.HasValue)
            {
                // tag1262
                SendTag(FiscalPrinterTags.PaymentSubjectCommodityCode, CurrentSettings.SaleType.PaymentSubjectCommodityCode.Value.ToString());
            }

            _driver.setParam(1079, (double)positionLine.UnitPrice);       // Цена товара

            // Tag 1199 (the tax rate) must be set last, right before registration(), which
            // consumes every pending position parameter.
            int positionTaxValue = await GetPositionTaxAsync(positionLine);
            _driver.setParam(1199, positionTaxValue);
            await CheckResultCodeAsync(() => _driver.registration());

            GetErrorMessageAsync();
        }

        Task IPOSFiscalPrinterDriver.SetCashierAsync(FiscalPrinterCashier cashier) => base.SetCashierAsync(cashier);

        /// <summary>
        /// Оплата
        /// </summary>
        public async Task ReceiptPaymentAsync(decimal amountPaid, FiscalPrinterPaymentMethods paymentMethod)
        {
            // The result of the error fetch is discarded, so a zero value here does not prevent
            // the payment.
            if (_driver.getParamInt(65588) == 0)
            {
                GetErrorMessageAsync();
            }

            _driver.setParam(65608, (double)amountPaid);                 // Сумма оплаты
            // The payment method enum is shifted down by one, so its first member must map to
            // driver code 0.
            _driver.setParam(65569, (long)paymentMethod - 1);           // Метод оплаты

            await CheckResultCodeAsync(() => _driver.payment());

            GetErrorMessageAsync();
        }

        /// <summary>
        /// Закрытие чека
        /// </summary>
        public async Task<FiscalPrinterReceiptResult> CloseReceiptAsync(decimal totalSum, CancellationToken cancellationToken = default)
        {
            await GetErrorMessageAsync();

            // A zero receipt sum returns an empty result and leaves the receipt open on the
            // device.
            if (_driver.getParamInt(FPTR_LIBFPTR_PARAM_RECEIPT_SUM) == 0)
            {
                return new FiscalPrinterReceiptResult();
            }

            // On a failed close the result is empty and the receipt stays open; the next
            // CheckDocumentClosedAsync will cancel it.
            if (_driver.closeReceipt() != 0)
            {
                return new FiscalPrinterReceiptResult();
            }

            return new FiscalPrinterReceiptResult
            {
                DocumentNumber = (int)_driver.getParamInt(FPTR_LIBFPTR_PARAM_DOCUMENTS_COUNT),
                ShiftNumber = _driver.getParamString(FPTR_LIBFPTR_PARAM_SHIFT_NUMBER),
                FiscalSign = _driver.getParamString(FPTR_LIBFPTR_PARAM_FISCAL_SIGN)
            };
        }

        /// <summary>
        /// Отмена чека
        /// </summary>
        public async Task CancelReceiptAsync()
        {
            // A receipt is opened before being cancelled so that cancelReceipt always has a
            // document to act on, even when none was open.
            _driver.setParam(65696, 0);

            _driver.openReceipt();
            _driver.cancelReceipt();
        }

        #endregion

        #region Текущие выбранные параметры

        /// <summary>
        /// Текущем выбранном сообщении об ошибке
        /// </summary>
        public override Task<FiscalPrinterErrorMessage> GetErrorMessageAsync()
        {
            return Task.FromResult(
                new FiscalPrinterErrorMessage
                (
                    errorCode: _driver.errorCode(),
                    errorDescription: _driver.errorDescription()
                ));
        }

        /// <summary>
        /// Текущий статус
        /// </summary>
        public async Task<FiscalPrinterStatusInfo> GetPrinterStatusAsync()
        {
            // Status query 0 is the general status request; a document type of 0 is treated as "no
            // open receipt".
            _driver.setParam(65587, 0);
            _driver.queryData();
            uint documentType = _driver.getParamInt(65872);

            return new FiscalPrinterStatusInfo
            (
                new FiscalPrinterStatusInfoParams
                {
                    ShiftStatus = await GetShiftStatusAsync(),
                    ReceiptStatus = (documentType == 0) ? FiscalPrinterReceiptStatus.Сlosed : FiscalPrinterReceiptStatus.Opened,
                }
            );
        }

        /// <summary>
        /// Печать копии чека по его номеру
        /// </summary>
        public async Task PrintReceiptCopyAsync(int receiptNumber, CancellationToken cancellationToken = default)
        {
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // The receipt number is sent under tag 65597 to pick the electronic journal entry to
            // reprint.
            _driver.setParam(65597, receiptNumber);    // Фискальный признак операции (обязательный)
            _driver.reportElectronicJournal();
        }

        /// <summary>
        /// Открытие чека корректировки
        /// </summary>
        public async Task OpenReceiptCorrectionAsync(
            FiscalPrinterReceiptCorrectionTypes receiptCorrectionType,
            FiscalPrinterReceiptCorrectionData correctionData,
            FiscalPrinterTaxSystemTypes taxSystemType = FiscalPrinterTaxSystemTypes.OSN,
            CancellationToken cancellationToken = default)
        {
            await CheckDocumentClosedAsync(cancellationToken);   // Если документ открыт и с ним что-то не так, нужно сначала напечатать или отменить
            await CheckPrinterBeforePrintAsync(cancellationToken);

            // Unlike OpenReceiptAsync, there is no openReceipt before these tags; the single open
            // below applies the correction type and operation type.
            _driver.setParam(65696, 0);
            //// Параметры кассовой операции (обязательные)
            _driver.setParam(1021, "Кассир /" + CashierName + "/"); // Кассир
            _driver.setParam(1203, CashierINN);                     // ИНН кассира

            // 1173 - Тип коррекции
            _driver.setParam(1173, "1"); // Тип коррекции ;  0 = ручная по самостоятельно принятому решению 1 = ручная по предписанию контролирующего органа.

            // Any other correction type sends no 1054 tag, so the device falls back to its own
            // default operation type.
            switch (receiptCorrectionType)
            {
                case FiscalPrinterReceiptCorrectionTypes.Sale:
                    {
                        _driver.setParam(1054, FPTR_LIBFPTR_RECEIPT_SELL);

                        break;
                    }
                case FiscalPrinterReceiptCorrectionTypes.Refund:
                    {
                        _driver.setParam(1054, FPTR_LIBFPTR_RECEIPT_SELL_RETURN);

                        break;
                    }
            }

            _driver.openReceipt();

            await SetReceiptPropertiesAsync(taxSystemType);
        }

        #endregion

        /// <summary>
        /// Получение текущей суммы наличных в кассе
        /// </summary>
        public Task<decimal> GetCashAmountInCashRegistryAsync()
        {
            _driver.setParam(65587, 1);
            _driver.queryData();
            // The value goes through double-to-string parsing under the current culture; if
            // parsing fails, 0 is returned.
            decimal.TryParse(_driver.getParamDouble(65613).ToString(), out decimal returnedValue);

            return Task.FromResult(returnedValue);
        }

        #region Utils

        private async Task CheckDocumentClosedAsync(CancellationToken cancellationToken = default)
        {
            // The loop waits until the device reports the last document as closed, or until
            // cancellation.
            while (_driver.checkDocumentClosed() < 0 && !cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(100);
            }

            // If the document was not closed, printing is retried until it succeeds, with each
            // failure written to the console.
            if (!_driver.getParamBool(65709))
            {
                // Документ не закрылся. Требуется его отменить (если это чек) и сформировать заново
                while (_driver.continuePrint() < 0 && !cancellationToken.IsCancellationRequested)
                {
                    // Если не удалось допечатать документ - показываем пользователю сообщение об ошибке и пробуем еще раз.
                    Console.WriteLine(string.Format("Не удалось напечатать документ (Ошибка \"{0}\"). Устраните неполадку и повторите.", _driver.errorDescription()));
                    await Task.Delay(100);
                }
            }

            // An open receipt is always cancelled at the end, even when the previous document
            // closed cleanly; every caller relies on starting from a clean state.
            await CancelReceiptAsync();
        }

        private async Task CheckPrinterBeforePrintAsync(CancellationToken cancellationToken)
        {
            // Получим статус ККТ
            _driver.setParam(65587, 0);
            _driver.queryData();

            // A non-zero value here means the device is still busy with a document, so the same
            // cleanup is run again before printing.
            if (_driver.getParamInt(65545) != 0)
            {
                // До завершения печати документа продолжать работу нельзя
                await CheckDocumentClosedAsync(cancellationToken);
            }
        }

        private void SendTag(FiscalPrinterTags tag, string value)
        {
            _driver.setParam((int)tag, value);
        }

        private void SendTag(FiscalPrinterTags tag, int value)
        {
            _driver.setParam((int)tag, value);
        }

        /// <summary>
        /// Печать строки товара с маркировкой
        /// </summary>
        public async Task PrintReceiptPositionLineWithMarksAsync(POSReceiptItemEntry positionLine, FiscalPrinterTaxSystemTypes taxSyemType)
        {
            #region Маркировка
            string Mark = positionLine.Mark;
            int TimeOut = 1;
            // The marking code must be validated and accepted before the position is registered.
            _driver.setParam(65826, 256);
            _driver.setParam(65760, Mark);
            _driver.setParam(65846, TimeOut);
            _driver.setParam(65633, (double)positionLine.Quantity);
            _driver.setParam(65851, 0);
            _driver.setParam(65852, 0);


            _driver.beginMarkingCodeValidation();

            // Polls every 100 ms until the device reports the validation ready. The method has no
            // cancellation token, so the wait ends only when the device reports ready.
            do
            {
                await Task.Delay(100);
                _driver.getMarkingCodeValidationStatus();
            }
            while (!_driver.getParamBool(65850));

            // The validation result is read before acceptMarkingCode and re-sent afterwards
            // together with the mark, so that registration uses the validated values.
            var fsd = _driver.getParamInt(65886);

            _driver.acceptMarkingCode();

            _driver.setParam(65760, Mark);
            _driver.setParam(65846, TimeOut);
            _driver.setParam(65886, fsd);
            _driver.setParam(65852, 0);

            #endregion

            // Registration reuses the regular position path, which sets tag 1163 again from
            // positionLine.Mark.
            await PrintReceiptPositionLineAsync(positionLine, taxSyemType);
        }

        #endregion
    }
}
