namespace SharedLib.Dispatcher
{
    using System;

    /// <summary>
    /// Argument guards for code that is handed a dispatcher.
    /// </summary>
    public static class DispatcherExtensions
    {
        public static void ThrowDispatcherNull(this IMessageDispatcher dispatcher)
        {
            if (dispatcher == null)
                throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>
        /// Throws when the dispatcher is missing or no longer valid.
        /// </summary>
        public static void ThrowIfInvalidDispatcher(this IMessageDispatcher dispatcher)
        {
            ThrowDispatcherNull(dispatcher);
            // IsValid is read only after the null test, so a null dispatcher gives
            // ArgumentNullException, not NullReferenceException.
            if (!dispatcher.IsValid)
                throw new InvalidOperationException("Dispatcher is not valid.");
        }
    }
}
