// Stand-in for the ATOL fiscal driver v10 : every Fptr talks to one simulated register (AtolRegister.Current) that keeps shift, documents, receipt and drawer.
namespace Atol.Drivers10.Fptr
{
    /// <summary>
    /// Input parameters set with setParam are consumed by the next call; output parameters are
    /// what the last call produced.
    /// </summary>
    public class Fptr : IFptr
    {
        // Parameter ids this register understands (the same numbers the printer code sends).
        public const int PARAM_REPORT_TYPE = 65546;
        public const int PARAM_SHIFT_STATE = 65571;
        public const int PARAM_SHIFT_NUMBER = 65572;
        public const int PARAM_FISCAL_SIGN = 65576;
        public const int PARAM_RECEIPT_SUM = 65591;
        public const int PARAM_DOCUMENTS_COUNT = 65598;
        public const int PARAM_BUSY = 65545;
        public const int PARAM_PAYMENT_TYPE = 65569;
        public const int PARAM_DATA_TYPE = 65587;
        public const int PARAM_PAYMENT_SUM_CHECK = 65588;
        public const int PARAM_DOCUMENT_NUMBER = 65597;
        public const int PARAM_SUM = 65608;
        public const int PARAM_NAME = 65610;
        public const int PARAM_CASH_SUM = 65613;
        public const int PARAM_QUANTITY = 65633;
        public const int PARAM_DOCUMENT_CLOSED = 65709;
        public const int PARAM_MARKING_READY = 65850;
        public const int PARAM_DOCUMENT_TYPE = 65872;
        public const int TAG_OPERATION_TYPE = 1054;
        public const int TAG_ITEM_NAME = 1030;
        public const int TAG_PRICE = 1079;
        public const int TAG_CLOSE_SHIFT = 8030;
        public const int RT_CLOSE_SHIFT = 0;
        public const int RT_X = 2;

        private readonly Dictionary<int, object> _input = new();
        private readonly Dictionary<int, object> _output = new();
        private bool _opened;
        private int _errorCode;
        private string _errorDescription = "Ошибок нет";

        private static AtolRegister Register => AtolRegister.Current;

        public int open() { _opened = true; return Ok(); }
        public bool isOpened() => _opened;
        public int close() { _opened = false; return Ok(); }
        public void destroy() => _opened = false;
        public int errorCode() => _errorCode;
        public string errorDescription() => _errorDescription;

        public void setParam(int paramId, int value) => _input[paramId] = value;
        public void setParam(int paramId, uint value) => _input[paramId] = value;
        public void setParam(int paramId, long value) => _input[paramId] = value;
        public void setParam(int paramId, double value) => _input[paramId] = value;
        public void setParam(int paramId, string value) => _input[paramId] = value;

        public string getParamString(int paramId) => _output.TryGetValue(paramId, out var v) ? Convert.ToString(v) : string.Empty;
        public uint getParamInt(int paramId) => _output.TryGetValue(paramId, out var v) ? Convert.ToUInt32(v) : 0;
        public bool getParamBool(int paramId) => _output.TryGetValue(paramId, out var v) && Convert.ToBoolean(v);
        public double getParamDouble(int paramId) => _output.TryGetValue(paramId, out var v) ? Convert.ToDouble(v) : 0;

        public int openReceipt() => Call(() =>
        {
            if (Register.ShiftExpired)
                return Fail(68, "Смена превысила 24 часа");
            if (Register.Receipt != null)
            {
                // A receipt with no lines yet takes the operation type given with the new open.
                if (Register.Receipt.Sum != 0)
                    return Fail(47, "Чек уже открыт");
                Register.Receipt.OperationType = InputInt(TAG_OPERATION_TYPE, Register.Receipt.OperationType);
                return Ok();
            }
            if (!Register.ShiftOpen)
            {
                Register.OpenShift();
                WriteDocumentOutput();
            }
            Register.Receipt = new AtolReceipt { OperationType = InputInt(TAG_OPERATION_TYPE, 1) };
            _output[PARAM_RECEIPT_SUM] = 0;
            return Ok();
        });

        public int closeReceipt() => Call(() =>
        {
            var receipt = Register.Receipt;
            if (receipt == null)
                return Fail(48, "Чек не открыт");
            if (receipt.Sum == 0 && receipt.Paid == 0)
            {
                // An empty receipt leaves no document.
                Register.Receipt = null;
                return Ok();
            }
            if (receipt.Paid < receipt.Sum)
                return Fail(73, "Недостаточно средств для закрытия чека");
            Register.CloseReceipt();
            WriteDocumentOutput();
            return Ok();
        });

        public int cancelReceipt() => Call(() =>
        {
            if (Register.Receipt == null)
                return Fail(48, "Чек не открыт");
            Register.Receipt = null;
            return Ok();
        });

        public int checkDocumentClosed() => Call(() =>
        {
            _output[PARAM_DOCUMENT_CLOSED] = true;
            return Ok();
        });

        public int continuePrint() => Call(Ok);

        public int report() => Call(() =>
        {
            int type = InputInt(PARAM_REPORT_TYPE, InputInt(TAG_CLOSE_SHIFT, 0) == 1 ? RT_CLOSE_SHIFT : RT_X);
            if (type == RT_CLOSE_SHIFT)
            {
                if (!Register.ShiftOpen)
                    return Fail(69, "Смена закрыта");
                Register.Receipt = null;
                Register.CloseShift();
            }
            else
            {
                Register.PrintXReport();
            }
            WriteDocumentOutput();
            return Ok();
        });

        public int cashIncome() => Call(() => CashOperation(+1));

        public int cashOutcome() => Call(() => CashOperation(-1));

        public int registration() => Call(() =>
        {
            if (Register.Receipt == null)
                return Fail(48, "Чек не открыт");
            var quantity = (decimal)InputDouble(PARAM_QUANTITY);
            var price = (decimal)InputDouble(TAG_PRICE);
            if (quantity <= 0 || price < 0)
                return Fail(41, "Некорректная позиция");
            Register.Receipt.Sum += Math.Round(quantity * price, 2);
            _output[PARAM_RECEIPT_SUM] = (uint)Math.Ceiling(Register.Receipt.Sum);
            return Ok();
        });

        public int payment() => Call(() =>
        {
            if (Register.Receipt == null)
                return Fail(48, "Чек не открыт");
            var sum = (decimal)InputDouble(PARAM_SUM);
            var type = InputInt(PARAM_PAYMENT_TYPE, 0);
            Register.Receipt.Paid += sum;
            if (type == 0)
                Register.Receipt.CashPaid += sum;
            return Ok();
        });

        public int queryData() => Call(() =>
        {
            if (InputInt(PARAM_DATA_TYPE, 0) == 1)
            {
                _output[PARAM_CASH_SUM] = (double)Register.CashInDrawer;
                return Ok();
            }
            _output[PARAM_BUSY] = 0;
            _output[PARAM_DOCUMENT_TYPE] = Register.Receipt == null ? 0 : Register.Receipt.OperationType;
            _output[PARAM_SHIFT_STATE] = Register.ShiftExpired ? 2 : Register.ShiftOpen ? 1 : 0;
            _output[PARAM_SHIFT_NUMBER] = Register.ShiftNumber;
            return Ok();
        });

        public int reportElectronicJournal() => Call(() =>
        {
            int number = InputInt(PARAM_DOCUMENT_NUMBER, 0);
            if (number <= 0 || number > Register.DocumentNumber)
                return Fail(90, "Документ не найден");
            Register.Printed.Add($"Копия документа {number}");
            return Ok();
        });

        public int operatorLogin() => Call(Ok);

        public int beginMarkingCodeValidation() => Call(Ok);

        public int getMarkingCodeValidationStatus() => Call(() =>
        {
            _output[PARAM_MARKING_READY] = true;
            return Ok();
        });

        public int acceptMarkingCode() => Call(Ok);

        private int CashOperation(int sign)
        {
            var sum = (decimal)InputDouble(PARAM_SUM);
            if (!Register.ShiftOpen)
                Register.OpenShift();
            if (sign < 0 && sum > Register.CashInDrawer)
                return Fail(74, "Недостаточно наличности в кассе");
            Register.CashOperation(sign * sum);
            WriteDocumentOutput();
            return Ok();
        }

        private void WriteDocumentOutput()
        {
            _output[PARAM_DOCUMENTS_COUNT] = Register.DocumentNumber;
            _output[PARAM_SHIFT_NUMBER] = Register.ShiftNumber;
            _output[PARAM_FISCAL_SIGN] = Register.FiscalSign;
        }

        private int Call(Func<int> action)
        {
            try
            {
                return action();
            }
            finally
            {
                _input.Clear();
            }
        }

        private int Ok()
        {
            _errorCode = 0;
            _errorDescription = "Ошибок нет";
            return 0;
        }

        private int Fail(int code, string description)
        {
            _errorCode = code;
            _errorDescription = description;
            return -1;
        }

        private int InputInt(int paramId, int defaultValue) => _input.TryGetValue(paramId, out var v) ? Convert.ToInt32(v) : defaultValue;

        private double InputDouble(int paramId) => _input.TryGetValue(paramId, out var v) ? Convert.ToDouble(v) : 0;
    }
}
