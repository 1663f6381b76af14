namespace SharedLib
{
    using System;

    /// <summary>
    /// Names of the change notifications an entity can raise.
    /// </summary>
    public enum EventName
    {
    }

    /// <summary>
    /// Change notification of an entity; its event counter tells listeners a record changed.
    /// </summary>
    public class NotifyEventArgs<T> : EventArgs
    {
        /// <summary>
        /// The next value of an entity's event counter; it wraps to zero.
        /// </summary>
        public static int IncrementEventCounter(int counter) => counter == int.MaxValue ? 0 : counter + 1;
    }
}
