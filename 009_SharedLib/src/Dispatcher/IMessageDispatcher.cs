namespace SharedLib.Dispatcher
{
    using SharedLib.Commands;

    /// <summary>
    /// Sends commands to the other end of a connection and runs the commands it receives.
    /// </summary>
    public interface IMessageDispatcher
    {
        int Id { get; }

        bool IsValid { get; }

        /// <summary>
        /// Name of the machine at the other end.
        /// </summary>
        string Hostname { get; }

        ISyncOperation CreateSyncOperation(CommandType type, params object[] parameters);

        ISyncOperation CreateSyncOperationWithParam(CommandType type, int timeout, object param);
    }
}
