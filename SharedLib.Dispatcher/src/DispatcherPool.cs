namespace SharedLib.Dispatcher
{
    using System.Collections.Concurrent;

    /// <summary>
    /// The dispatchers of this process by their id, from their creation until they are disposed.
    /// </summary>
    public static class DispatcherPool
    {
        private static readonly ConcurrentDictionary<int, MessageDispatcherBase> dispatchers = new ConcurrentDictionary<int, MessageDispatcherBase>();

        /// <summary>
        /// Gives the dispatcher of the id; false (and the dispatcher left as it was) when there is none.
        /// </summary>
        public static bool TryGet(int id, ref MessageDispatcherBase dispatcher)
        {
            if (!dispatchers.TryGetValue(id, out var found))
                return false;
            dispatcher = found;
            return true;
        }

        internal static void Add(MessageDispatcherBase dispatcher) => dispatchers[dispatcher.Id] = dispatcher;

        internal static void Remove(MessageDispatcherBase dispatcher) => dispatchers.TryRemove(dispatcher.Id, out _);
    }
}
