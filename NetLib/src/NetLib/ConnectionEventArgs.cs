using System;
using System.Net;
using System.Net.Sockets;

namespace NetLib
{
    /// <summary>
    /// Handler of a newly accepted socket.
    /// </summary>
    public delegate void NewConnectionDelegate(IConnection sender, Socket socket);

    /// <summary>
    /// Handler called once a listening connection has been bound to its local endpoint.
    /// </summary>
    public delegate void EndpointBoundDelegate(IConnection sender, EndPoint endpoint);

    public class ConnectDisconnectEventArgs : EventArgs
    {
    }

    public class ConnectDisconnectEndpointEventArgs : ConnectDisconnectEventArgs
    {
        public ConnectDisconnectEndpointEventArgs(EndPoint endpoint)
        {
            Endpoint = endpoint;
        }

        /// <summary>
        /// Gets the remote endpoint that connected.
        /// </summary>
        public EndPoint Endpoint { get; }
    }

    /// <summary>
    /// Data that has been completely sent or received.
    /// </summary>
    public class SentReceivedEventArgs : EventArgs
    {
        public SentReceivedEventArgs(byte[] buffer, int offset, int size, DataFlags flags)
        {
            Buffer = buffer;
            Offset = offset;
            Size = size;
            Flags = flags;
        }

        /// <summary>
        /// Gets the buffer. It is returned to the pool once the event handlers return, so handlers copy what they keep.
        /// </summary>
        public byte[] Buffer { get; }

        public int Offset { get; }

        public int Size { get; }

        public DataFlags Flags { get; }
    }

    /// <summary>
    /// Progress of a send or receive.
    /// </summary>
    public class SendReceiveArgs : EventArgs
    {
        public SendReceiveArgs(byte[] buffer, int offset, int transfered, int totalDataSize, int dataLeft, DataFlags flags)
        {
            Buffer = buffer;
            Offset = offset;
            Transfered = transfered;
            TotalDataSize = totalDataSize;
            DataLeft = dataLeft;
            Flags = flags;
        }

        public byte[] Buffer { get; }

        public int Offset { get; }

        /// <summary>
        /// Gets the amount of bytes transfered by this step.
        /// </summary>
        public int Transfered { get; }

        public int TotalDataSize { get; }

        public int DataLeft { get; }

        public DataFlags Flags { get; }
    }
}
