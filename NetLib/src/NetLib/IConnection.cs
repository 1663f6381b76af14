using System;
using System.Threading;
using System.Threading.Tasks;

namespace NetLib
{
    /// <summary>
    /// Common contract of every connection type (socket and web socket).
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// Raised with ConnectDisconnectEventArgs or a subtype such as
        /// ConnectDisconnectEndpointEventArgs.
        /// </summary>
        event EventHandler<ConnectDisconnectEventArgs> EndpointConnected;

        event EventHandler<ConnectDisconnectEventArgs> EndpointDisconnected;

        event EventHandler<SentReceivedEventArgs> Sent;

        event EventHandler<SentReceivedEventArgs> Received;

        event EventHandler<SendReceiveArgs> Sending;

        event EventHandler<SendReceiveArgs> Receiving;

        event EventHandler<CoreLib.ExceptionEventArgs> Exception;

        bool IsConnected { get; }

        bool RaiseHandledExceptions { get; set; }

        bool TraceHandledExceptions { get; set; }

        void Connect(Uri uri);

        /// <summary>
        /// Starts receiving; AsyncSocketConnection throws when called while it is already
        /// receiving.
        /// </summary>
        void Receive();

        /// <summary>
        /// Returns the number of bytes sent.
        /// </summary>
        int Send(byte[] buffer, int offset, int size);

        Task SendAsync(byte[] buffer, int offset, int size, CancellationToken ct);

        void ShutDown();

        void Close();
    }
}
