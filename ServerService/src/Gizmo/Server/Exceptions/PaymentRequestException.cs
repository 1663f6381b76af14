namespace Gizmo.Server.Exceptions
{
    public enum PaymentRequestExceptionErrorCode
    {
        ErrorWhenCreatingPaymentRequest,
        PaymentProviderError
    }

    /// <summary>
    /// A payment request could not be created at the payment provider.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.PaymentRequestException)]
    public class PaymentRequestException : ErrorCodeExceptionBase<PaymentRequestExceptionErrorCode>
    {
        public PaymentRequestException(string message, PaymentRequestExceptionErrorCode errorCode) : base(message, errorCode)
        {
        }
    }
}
