using SharedLib;

namespace ServerService
{
    /// <summary>
    /// Flag changes of a host state.
    /// </summary>
    internal static class HostStateExtensions
    {
        /// <summary>
        /// Returns the state with <paramref name="flag"/> set.
        /// </summary>
        public static HostState Add(this HostState state, HostState flag) => state | flag;

        /// <summary>
        /// Returns the state with <paramref name="flag"/> cleared.
        /// </summary>
        public static HostState Remove(this HostState state, HostState flag) => state & ~flag;
    }
}
