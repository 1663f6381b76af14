namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// ATOL driver parameter ids, imported by the drivers with using static; the code tables come
    /// from the base class, so they are reached only through the class name and do not hide the
    /// enum types of the same names.
    /// </summary>
    public sealed class FiscalPrinterCodesResources : FiscalPrinterCodeTables
    {
        private FiscalPrinterCodesResources()
        {
        }

        public const int FPTR_LIBFPTR_PARAM_REPORT_TYPE = 65546;
        public const int FPTR_LIBFPTR_PARAM_SHIFT_STATE = 65571;
        public const int FPTR_LIBFPTR_PARAM_SHIFT_NUMBER = 65572;
        public const int FPTR_LIBFPTR_PARAM_FISCAL_SIGN = 65576;
        public const int FPTR_LIBFPTR_PARAM_RECEIPT_SUM = 65591;
        public const int FPTR_LIBFPTR_PARAM_DOCUMENTS_COUNT = 65598;
        public const int FPTR_LIBFPTR_RT_CLOSE_SHIFT = 0;
        public const int FPTR_LIBFPTR_RT_X = 2;
        public const int FPTR_LIBFPTR_RECEIPT_SELL = 1;
        public const int FPTR_LIBFPTR_RECEIPT_SELL_RETURN = 2;
        public const int FPTR_LIBFPTR_SS_CLOSED = 0;
        public const int FPTR_LIBFPTR_SS_OPENED = 1;
        public const int FPTR_LIBFPTR_SS_EXPIRED = 2;
    }

    /// <summary>
    /// The code tables the drivers send as FFD tag values. Entries that are read with Substring(3)
    /// carry a two-digit index and a blank before the value.
    /// </summary>
    public abstract class FiscalPrinterCodeTables
    {
        /// <summary>Tag 1055 values by tax system index (ОСН, УСН доход, УСН доход-расход, ЕНВД, ЕСХН, патент).</summary>
        public static readonly string[] FiscalPrinterTaxSystemTypes = { "00 1", "01 2", "02 4", "03 8", "04 16", "05 32" };

        /// <summary>Tag 1222 values by agent kind index.</summary>
        public static readonly string[] BankAgentPaymentTypes = { "00 1", "01 2", "02 4", "03 8", "04 16", "05 32", "06 64" };

        /// <summary>Tag 1223 values by payment operator property index.</summary>
        public static readonly string[] PaymentOperatorProperties = { "00 1", "01 2" };

        /// <summary>Tag 1044 texts by operation index.</summary>
        public static readonly string[] BankAgentSubAgentOperations = { "Прием платежа", "Выплата", "Перевод" };

        /// <summary>Tag 1214 values by payment method index (full prepayment .. credit payment).</summary>
        public static readonly string[] PaymentType = { "1", "2", "3", "4", "5", "6", "7" };

        /// <summary>Tag 1212 values by payment subject index (goods .. other).</summary>
        public static readonly string[] PaymentItem = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "13" };
    }
}
