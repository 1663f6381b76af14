namespace Gizmo.Server.Exceptions
{
    /// <summary>
    /// An exception that carries an error code; the message defaults to the code's name.
    /// </summary>
    public abstract class ErrorCodeExceptionBase<TErrorCode> : Exception
    {
        protected ErrorCodeExceptionBase(TErrorCode errorCode) : this(errorCode?.ToString(), errorCode)
        {
        }

        protected ErrorCodeExceptionBase(string message, TErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public TErrorCode ErrorCode { get; }
    }
}
