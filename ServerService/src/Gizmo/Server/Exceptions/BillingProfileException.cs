namespace Gizmo.Server.Exceptions
{
    public enum BillingProfileExceptionErrorCode
    {
        InvalidStep,
        InvalidRateStep,
        ExtensionStepMoreThanOneException
    }

    /// <summary>
    /// A billing profile rate or step is not valid.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.BillingProfileException)]
    public class BillingProfileException : ErrorCodeExceptionBase<BillingProfileExceptionErrorCode>
    {
        public BillingProfileException(BillingProfileExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
