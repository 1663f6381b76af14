namespace SharedLib
{
    /// <summary>
    /// Status of the machine a module runs on.
    /// </summary>
    public interface ISystemStatus
    {
        /// <summary>
        /// Milliseconds between two samples of the status.
        /// </summary>
        int UpdateInterval { get; }
    }

    public class SystemStatus : ISystemStatus
    {
        public SystemStatus(int updateInterval)
        {
            UpdateInterval = updateInterval;
        }

        public int UpdateInterval { get; }
    }
}
