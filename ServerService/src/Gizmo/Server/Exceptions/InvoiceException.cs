namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// Member names become messages, so renaming a member changes what clients receive.
    /// </summary>
    public enum InvoiceExceptionErrorCode
    {
        AlreadyVoided,
        InvoiceIsVoided,
        InvoiceIsClosed,
        InvoiceIsAlreadyClosed,
        InvoicesOutstandingSumMismatch,
        CustomerDoesNotHaveSufficientCredit,
        CustomerDoesNotHaveSufficientDeposit
    }

    /// <summary>
    /// An invoice rule was broken.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.InvoiceException)]
    public class InvoiceException : ErrorCodeExceptionBase<InvoiceExceptionErrorCode>
    {
        public InvoiceException(InvoiceExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
