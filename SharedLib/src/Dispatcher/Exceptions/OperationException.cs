namespace SharedLib.Dispatcher.Exceptions
{
    using System;

    /// <summary>
    /// The other side reported that an operation failed.
    /// </summary>
    public class OperationException : Exception
    {
        public OperationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The other side has no operation for the command.
    /// </summary>
    public class OperationNotSupportedException : OperationException
    {
        public OperationNotSupportedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The connection closed before the operation completed.
    /// </summary>
    public class ConnectionLostException : Exception
    {
        public ConnectionLostException(string message = null) : base(message ?? "Connection lost.")
        {
        }
    }
}
