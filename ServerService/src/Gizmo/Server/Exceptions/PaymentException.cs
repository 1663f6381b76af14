namespace Gizmo.Server.Exceptions
{
    public enum PaymentExceptionErrorCode
    {
        Error,
        AmountIsZero,
        ValueMustBePositive,
        InsufficientFunds,
        InsufficientInAmountReceived,
        InvalidPostPaidCashier,
        PaymentMethodDidNotFound,
        PaymentMethodIsDeleted,
        PaymentMethodNotRefundable,
        SelectedPaymentMethodCancelledRefundNotRequired
    }

    /// <summary>
    /// A payment rule was broken; PaymentMethodId names the payment method when known.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.PaymentException)]
    public class PaymentException : ErrorCodeExceptionBase<PaymentExceptionErrorCode>
    {
        /// <summary>
        /// paymentMethodId defaults to null, meaning no particular method. The message is always
        /// the error code's name.
        /// </summary>
        public PaymentException(PaymentExceptionErrorCode errorCode, int? paymentMethodId = null) : base(errorCode)
        {
            PaymentMethodId = paymentMethodId;
        }

        public int? PaymentMethodId { get; }
    }
}
