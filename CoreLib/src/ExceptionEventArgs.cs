using System;

namespace CoreLib
{
    /// <summary>
    /// Handler of an exception raised as an event.
    /// </summary>
    public delegate void ExceptionEventDelegate(object sender, ExceptionEventArgs args);

    /// <summary>
    /// Carries an exception raised as an event.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
