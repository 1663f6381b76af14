// Stand-in for the Shtrih-M DrvFR driver : the driver's methods (0 = done, else an error code with ResultCodeDescription) over a simulated register that keeps shift, documents, receipt and drawer.
using System;
using System.Collections.Generic;

namespace Gizmo.PointOfService.Devices.FiscalPrinters.FiscalPrinterDrivers
{
    internal partial class DrvFR
    {
        /// <summary>
        /// The register every DrvFR object talks to; a new one starts with the shift closed.
        /// </summary>
        internal static ShtrihRegister Register { get; set; } = new ShtrihRegister();

        private readonly Dictionary<(int Table, int Row, int Field), string> _tableValues = new();

        public int Connect() => Run(() => { Connected = true; });

        public int Disconnect() => Run(() => { Connected = false; });

        public int GetShortECRStatus() => Run(() =>
        {
            ECRMode = Register.Receipt != null ? 8 : Register.ShiftExpired ? 3 : Register.ShiftOpen ? 2 : 4;
            ECRAdvancedMode = 0;
        });

        public int FNGetCurrentSessionParams() => Run(() => { SessionNumber = Register.SessionNumber; });

        public int FNBeginOpenSession() => Register.ShiftOpen ? Fail(0x16, "Смена открыта") : Run(() => { });

        public int FNOpenSession() => Register.ShiftOpen ? Fail(0x16, "Смена открыта") : Run(() =>
        {
            Register.ShiftOpen = true;
            Register.SessionNumber++;
            NextDocument();
        });

        public int FNBeginCloseSession() => !Register.ShiftOpen ? Fail(0x16, "Смена не открыта") : Run(() => { });

        public int FNCloseSession() => !Register.ShiftOpen ? Fail(0x16, "Смена не открыта") : Run(() =>
        {
            Register.ShiftOpen = false;
            Register.ShiftExpired = false;
            NextDocument();
        });

        public int CashIncome() => !Register.ShiftOpen ? Fail(0x16, "Смена не открыта") : Run(() =>
        {
            Register.Cash += Summ1;
            NextDocument();
        });

        public int CashOutcome()
        {
            if (!Register.ShiftOpen)
                return Fail(0x16, "Смена не открыта");
            if (Summ1 > Register.Cash)
                return Fail(0x46, "Не хватает наличности в кассе");
            return Run(() =>
            {
                Register.Cash -= Summ1;
                NextDocument();
            });
        }

        public int PrintReportWithoutCleaning() => Run(() => Register.Reports.Add($"X-отчет смены {Register.SessionNumber}"));

        public int PrintReportWithCleaning() => !Register.ShiftOpen ? Fail(0x16, "Смена не открыта") : Run(() =>
        {
            Register.Reports.Add($"Z-отчет смены {Register.SessionNumber}");
            Register.ShiftOpen = false;
            Register.ShiftExpired = false;
            NextDocument();
        });

        public int OpenCheck()
        {
            if (!Register.ShiftOpen)
                return Fail(0x16, "Смена не открыта");
            if (Register.Receipt != null)
                return Fail(0x4A, "Открыт чек - операция невозможна");
            return Run(() => Register.Receipt = new ShtrihReceipt { CheckType = CheckType });
        }

        public int FNSendCustomerEmail() => Register.Receipt == null ? Fail(0x4B, "Чек не открыт") : Run(() => { });

        public int FNOperation() => AddLine(0);

        public int FNDiscountOperation() => AddLine(DiscountValue);

        public int FNCloseCheckEx()
        {
            var receipt = Register.Receipt;
            if (receipt == null)
                return Fail(0x4B, "Чек не открыт");
            decimal paid = Summ1 + Summ2 + Summ14;
            if (paid < receipt.Sum)
                return Fail(0x45, "Сумма всех типов оплаты меньше итога чека");
            return Run(() =>
            {
                // Cash keeps what is left of the total after the other payments; change is given from it.
                decimal cash = Math.Max(0, receipt.Sum - Summ2 - Summ14);
                Register.Cash += receipt.CheckType is 0 or 3 ? cash : -cash;
                Register.Receipt = null;
                NextDocument();
            });
        }

        public int CancelCheck() => Register.Receipt == null ? Fail(0x4B, "Чек не открыт") : Run(() => Register.Receipt = null);

        public int FNPrintDocument()
        {
            if (DocumentNumber is not int number || number <= 0 || number > Register.DocumentNumber)
                return Fail(0x08, "Документ не найден");
            return Run(() => Register.Reports.Add($"Копия документа {number}"));
        }

        public int FNBeginCorrectionReceipt() => !Register.ShiftOpen ? Fail(0x16, "Смена не открыта") : Run(() => { });

        public int FNSendTag() => Run(() => { });

        public int FNBuildCorrectionReceipt2() => !Register.ShiftOpen ? Fail(0x16, "Смена не открыта") : Run(NextDocument);

        public int GetCashReg() => Run(() => ContentsOfCashRegister = RegisterNumber == 241 ? Register.Cash : 0);

        public int ContinuePrint() => Run(() => ECRAdvancedMode = 0);

        public int WriteTable() => Run(() => _tableValues[(TableNumber, RowNumber, FieldNumber)] = FieldType ? ValueOfFieldString : ValueOfFieldInteger.ToString());

        public int GetFieldStruct() => Run(() => FieldType = false);

        public int FNSendItemBarcode() => Register.Receipt == null ? Fail(0x4B, "Чек не открыт") : Run(() => { });

        public int FNCheckItemBarcode() => Run(() => ItemSaleServerAllowed = string.IsNullOrWhiteSpace(BarCode) ? 0 : 1);

        public int FNDeclineMarkingCode() => Run(() => { });

        public int FNAcceptMakringCode() => Run(() => { });

        private int AddLine(decimal discount)
        {
            if (Register.Receipt == null)
                return Fail(0x4B, "Чек не открыт");
            if (Quantity <= 0 || Price < 0)
                return Fail(0x33, "Некорректный параметр в команде");
            return Run(() => Register.Receipt.Sum += Quantity * Price - discount);
        }

        private void NextDocument()
        {
            Register.DocumentNumber++;
            DocumentNumber = Register.DocumentNumber;
            // The fiscal sign is a check value over the document number, shift and drawer.
            FiscalSignAsString = ((uint)(Register.DocumentNumber * 2654435761L ^ Register.SessionNumber * 40503L ^ (long)(Register.Cash * 100))).ToString("D10");
        }

        private int Run(Action action)
        {
            action();
            ResultCode = 0;
            ResultCodeDescription = "Ошибок нет";
            return 0;
        }

        private int Fail(int code, string description)
        {
            ResultCode = code;
            ResultCodeDescription = description;
            return code;
        }
    }

    /// <summary>
    /// The simulated Shtrih register.
    /// </summary>
    internal sealed class ShtrihRegister
    {
        public bool ShiftOpen { get; set; }
        public bool ShiftExpired { get; set; }
        public int SessionNumber { get; set; }
        public int DocumentNumber { get; set; }
        public decimal Cash { get; set; }
        public ShtrihReceipt Receipt { get; set; }
        public List<string> Reports { get; } = new();
    }

    internal sealed class ShtrihReceipt
    {
        public int CheckType { get; set; }
        public decimal Sum { get; set; }
    }
}
