using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetLib
{
    /// <summary>
    /// Socket connection: listening, accepting, connecting and the receive worker. The framing is left to the derived classes.
    /// </summary>
    public abstract class SocketConnectionBase : ConnectionBase, ISocketConnection
    {
        #region Events

        /// <summary>
        /// Occurs when a listening connection accepts a new socket.
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when a new socket has been accepted.")]
        public event NewConnectionDelegate NewConnection;

        /// <summary>
        /// Occurs when the connection has been bound to its local endpoint.
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when the connection has been bound to a local endpoint.")]
        public event EndpointBoundDelegate EndpointBound;

        #endregion

        private readonly object STATE_LOCK = new object();
        private Socket socket;

        /// <summary>
        /// Creates a connection whose socket is made on Bind or Connect.
        /// </summary>
        protected SocketConnectionBase()
        {
        }

        /// <summary>
        /// Creates a connection over an existing (for example accepted) socket.
        /// </summary>
        protected SocketConnectionBase(Socket socket)
        {
            this.socket = socket ?? throw new ArgumentNullException(nameof(socket));
            isConnected = socket.SocketType == SocketType.Stream && socket.Connected;
        }

        #region Properties

        [Browsable(false)]
        public Socket Socket
        {
            get { return socket; }
            protected set { SetProperty(ref socket, value); }
        }

        [Category("(Connection)")]
        public int SendBufferSize
        {
            get { return Socket.SendBufferSize; }
            set { Socket.SendBufferSize = value; }
        }

        [Category("(Connection)")]
        public int ReceiveBufferSize
        {
            get { return Socket.ReceiveBufferSize; }
            set { Socket.ReceiveBufferSize = value; }
        }

        /// <summary>
        /// Raises EndpointConnected when the connection becomes connected and EndpointDisconnected when it stops being connected.
        /// </summary>
        public override bool IsConnected
        {
            get => base.IsConnected;
            protected set
            {
                bool changed;
                lock (STATE_LOCK)
                {
                    changed = base.IsConnected != value;
                    base.IsConnected = value;
                }

                if (!changed)
                    return;

                if (value)
                {
                    EndPoint remote = null;
                    try { remote = Socket?.RemoteEndPoint; } catch (ObjectDisposedException) { }
                    if (remote != null)
                        RaiseConnectedEvent(remote);
                }
                else
                {
                    RaiseDisconnectedEvent();
                }
            }
        }

        #endregion

        #region Abstract

        protected abstract int InternalSend(byte[] buffer, int offset, int size, SocketFlags socketFlags);

        protected abstract int InternalSendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEp);

        protected abstract int ReceiveInternal(byte[] buffer, int offset, int size, SocketFlags socketFlags);

        protected abstract int ReceiveFromInternal(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP);

        /// <summary>
        /// Receive loop of a stream socket, run on the receive thread.
        /// </summary>
        protected abstract void OnReceiveWorker();

        /// <summary>
        /// Receive loop of a datagram socket, run on the receive thread.
        /// </summary>
        protected abstract void OnReceiveFromWorker();

        #endregion

        #region Methods

        /// <summary>
        /// Binds the connection to the local endpoint, creating a TCP socket of the endpoint's address family if none exists.
        /// </summary>
        public void Bind(EndPoint localEP)
        {
            if (localEP == null)
                throw new ArgumentNullException(nameof(localEP));

            if (Socket == null)
                Socket = new Socket(localEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            Socket.Bind(localEP);

            var handler = EndpointBound;
            handler?.Invoke(this, Socket.LocalEndPoint);
        }

        public void Listen(int backLog)
        {
            Socket.Listen(backLog);
        }

        /// <summary>
        /// Connects to the host and port of the URI.
        /// </summary>
        public override void Connect(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            if (Socket == null)
                Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);

            Socket.Connect(uri.Host, uri.Port);
            IsConnected = true;
        }

        public override int Send(byte[] buffer, int offset, int size)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            return InternalSend(buffer, offset, size, SocketFlags.None);
        }

        public override Task SendAsync(byte[] buffer, int offset, int size, CancellationToken ct)
        {
            return Task.Run(() => Send(buffer, offset, size), ct);
        }

        /// <summary>
        /// Sends a datagram to the remote endpoint.
        /// </summary>
        public int SendTo(byte[] buffer, int offset, int size, EndPoint remoteEp)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            return InternalSendTo(buffer, offset, size, SocketFlags.None, ref remoteEp);
        }

        /// <summary>
        /// Starts the receive worker on a background thread.
        /// </summary>
        public override void Receive()
        {
            lock (OP_LOCK)
            {
                if (IsReceiving)
                    throw new ArgumentException("Receiving is already started on this connection.");

                IsReceiving = true;
            }

            var datagram = Socket.SocketType == SocketType.Dgram;
            var thread = new Thread(() =>
            {
                try
                {
                    if (datagram)
                        OnReceiveFromWorker();
                    else
                        OnReceiveWorker();
                }
                finally
                {
                    IsReceiving = false;
                }
            })
            {
                IsBackground = true,
                Name = GetType().Name + " receive"
            };
            thread.Start();
        }

        public override void ShutDown()
        {
            ShutDown(SocketShutdown.Both);
        }

        public void ShutDown(SocketShutdown how)
        {
            Socket?.Shutdown(how);
        }

        public override void Close()
        {
            Socket?.Close();
            IsConnected = false;
        }

        /// <summary>
        /// Hands an accepted socket to the NewConnection handlers on a pool thread, so a slow handler does not hold up accepting.
        /// </summary>
        protected void RaiseNewConnectionEvent(Socket socket)
        {
            if (socket == null)
                throw new ArgumentNullException(nameof(socket));

            var handler = NewConnection;
            if (handler == null)
            {
                socket.Close();
                return;
            }

            Task.Run(() => handler(this, socket)).ContinueWith(t => OnHandledException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        #endregion
    }
}
