namespace Gizmo.PointOfService.Enums
{
    /// <summary>
    /// Errors a fiscal printer reports through FiscalPrinterException.
    /// </summary>
    public enum FiscalPrinterErrorCodes
    {
        /// <summary>
        /// Values start at 1, so default(FiscalPrinterErrorCodes) is not a named code.
        /// </summary>
        DISCONNECTED = 1,
        DRIVER_NOT_INITIALIZED = 2,
        SHIFT_OPENED = 3,
        /// <summary>
        /// Aliases share a value, so ToString, and the exception message, may show either name for
        /// it.
        /// </summary>
        ShiftIsAlreadyOpen = SHIFT_OPENED,
        SHIFT_CLOSED = 4,
        ShiftIsNotOpen = SHIFT_CLOSED,
        SHIFT_CLOSED_24_OUT = 5,
        TRANSACTION_AMOUNT_EMPTY = 6,
        ZERO_CASH_OUTCOME = 7,
        ZERO_DEPOSIT = 8,
        NO_PAYMENT_IN_RECEIPT = 9,
        LESS_PAYMENTS = 10,
        EMPTY_RECEIPT = 11,
        EMPTY_CUSTOMER_CONTACT = 12,
        ONLY_CARD_PAYMENT_INCORRECT_TOTAL = 13,
        EMPTY_RETURNED_CHEQUE_FISCAL_SIGN = 14,
        AmountToBeClosedEqualToZero = 15,
    }
}
