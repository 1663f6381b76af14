namespace Gizmo.Server.Exceptions
{
    public enum ProviderExceptionErrorCode
    {
        NotFound,
        NotInitialized,
        NoOptions
    }

    /// <summary>
    /// A payment or SMS provider could not be used.
    /// </summary>
    [ExceptionFilterCode(ExceptionCode.ProviderException)]
    public class ProviderException : ErrorCodeExceptionBase<ProviderExceptionErrorCode>
    {
        public ProviderException(ProviderExceptionErrorCode errorCode) : base(errorCode)
        {
        }
    }
}
