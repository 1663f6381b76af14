namespace Gizmo.Server.Exceptions
{
    public enum InvoicePaymentExceptionErrorCode
    {
        AmountMustBeGreaterThanZero,
        PaymentAmountIsInvalid,
        NoOutstandingAmount,
        RequestedAmountIsGreaterThanOutstanding,
        InvoiceHasZeroTotalAmountSoPaymentsAreNotAccpeted
    }

    /// <summary>
    /// An invoice payment rule was broken; PaymentMethodId names the payment method when known.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.InvoicePaymentExcpetion)]
    public class InvoicePaymentExcpetion : ErrorCodeExceptionBase<InvoicePaymentExceptionErrorCode>
    {
        /// <summary>
        /// paymentMethodId defaults to null, meaning no particular method; the message is always
        /// the code's name.
        /// </summary>
        public InvoicePaymentExcpetion(InvoicePaymentExceptionErrorCode errorCode, int? paymentMethodId = null) : base(errorCode)
        {
            PaymentMethodId = paymentMethodId;
        }

        public int? PaymentMethodId { get; }
    }
}
