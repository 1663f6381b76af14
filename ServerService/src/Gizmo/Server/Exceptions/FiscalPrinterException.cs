using Gizmo.PointOfService.Enums;

namespace Gizmo.Server.Exceptions
{
    public enum FiscalPrinterExceptionErrorCode
    {
        InternalError,
        NotOpened,
        ShiftOpen,
        ShiftAlreadyOpen,
        ShiftAlreadyClosed,
        PrinterShiftIsClosed,
        PrinterConnectionNotFound,
        NoConnectionToAgent,
        CompanionNotResponding,
        DriverException,
        NativeErrorReturened,
        PrinterException,
        PrinterError,
        FiscalPrinterError,
        NoSignature,
        MultipleTaxSystems,
        DepositsMixedWithOtherPayments,
        DepositsNotMatchServices,
        RegistrationOnPartiallyPaidWithCoupon,
        WrongItem,
        DryTaxPayment
    }

    /// <summary>
    /// Fiscal printing failed on the server side; NativeErrorCode carries the printer's or driver's own code when known.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.FiscalPrinterException)]
    public class FiscalPrinterException : ErrorCodeExceptionBase<FiscalPrinterExceptionErrorCode>
    {
        /// <summary>
        /// This constructor leaves NativeErrorCode null and uses the code's name as the message.
        /// </summary>
        public FiscalPrinterException(FiscalPrinterExceptionErrorCode errorCode) : base(errorCode)
        {
        }

        /// <summary>
        /// Only this constructor and the one below set NativeErrorCode.
        /// </summary>
        public FiscalPrinterException(string message, FiscalPrinterExceptionErrorCode errorCode, int nativeErrorCode) : base(message, errorCode)
        {
            NativeErrorCode = nativeErrorCode;
        }

        /// <summary>
        /// The printer code is stored as its numeric enum value, so the printer-specific meaning is
        /// lost from the property.
        /// </summary>
        public FiscalPrinterException(string message, FiscalPrinterExceptionErrorCode errorCode, FiscalPrinterErrorCodes printerErrorCode)
            : this(message, errorCode, (int)printerErrorCode)
        {
        }

        /// <summary>
        /// Null means no printer or driver code was given.
        /// </summary>
        public int? NativeErrorCode { get; }
    }
}
