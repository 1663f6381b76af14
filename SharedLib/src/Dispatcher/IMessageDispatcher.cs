namespace SharedLib.Dispatcher
{
    using System;
    using System.Security.Principal;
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

        /// <summary>
        /// Raised when the connection of the dispatcher is made or lost. A dispatcher without a connection never raises it.
        /// </summary>
        event EventHandler<DispatcherStateEventArgs> ConnectionStateChanged { add { } remove { } }

        DispatcherState State => IsValid ? DispatcherState.Connected : DispatcherState.Disconnected;

        /// <summary>
        /// Sets the user of the connection (the principal its operations run under); null forgets it.
        /// A dispatcher that keeps no principal refuses it.
        /// </summary>
        void SetPrincipal(IPrincipal principal) => throw new NotSupportedException("The dispatcher keeps no principal.");

        ISyncOperation CreateSyncOperation(CommandType type, params object[] parameters);

        ISyncOperation CreateSyncOperationWithParam(CommandType type, int timeout, object param);
    }

    /// <summary>
    /// Connection state of a dispatcher.
    /// </summary>
    public enum DispatcherState
    {
        Disconnected,
        Connected,
    }

    public class DispatcherStateEventArgs : EventArgs
    {
        public DispatcherStateEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }
}
