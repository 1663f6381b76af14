using SharedLib;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NetLib
{
    /// <summary>
    /// Shared state, statistics and event plumbing for every connection type. Derived classes
    /// supply the transport through the abstract Connect, Send, Receive, Close and ShutDown
    /// members.
    /// </summary>
    public abstract class ConnectionBase : PropertyChangedBase, IConnection
    {
        #region Events 

        /// <summary>
        /// Occurs when [connected].
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when a new endpoint has connected.")]
        public event EventHandler<ConnectDisconnectEventArgs> EndpointConnected;

        /// <summary>
        /// Occurs when [endpoint disconnected].
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when an existing endpoint has disconnected.")]
        public event EventHandler<ConnectDisconnectEventArgs> EndpointDisconnected;

        /// <summary>
        /// Occurs when [sent].
        /// </summary>
        [Browsable(false)]
        [Category("(Connection)")]
        [Description("Occurs when data is has been sent to an endpoint.")]
        public event EventHandler<SentReceivedEventArgs> Sent;

        /// <summary>
        /// Occurs when [recieved].
        /// </summary>
        [Browsable(false)]
        [Category("(Connection)")]
        [Description("Occurs when data is has been sent to an endpoint.")]
        public event EventHandler<SentReceivedEventArgs> Received;

        /// <summary>
        /// Occurs when [sending].
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when data is being sent to an endpoint.")]
        public event EventHandler<SendReceiveArgs> Sending;

        /// <summary>
        /// Occurs when [recieving].
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when data is being received from an endpoint.")]
        public event EventHandler<SendReceiveArgs> Receiving;

        /// <summary>
        /// Occurs when an exception is thrown.
        /// </summary>
        [Category("(Connection)")]
        [Description("Occurs when an exception is thrown.")]
        public event EventHandler<CoreLib.ExceptionEventArgs> Exception;

        #endregion

        #region Private Members

        /// <summary>
        /// Guards IsReceiving. Derived classes may take the same lock to keep their receive state
        /// consistent with it.
        /// </summary>
        protected object OP_LOCK = new object();

        /// <summary>
        /// Control messages carry one Int32, so this is 4 bytes.
        /// </summary>
        protected static readonly int CONTROL_MESSAGE_SIZE = sizeof(Int32);
        private const int maxBufferSize = 1024 * 512;
        private const long maxBufferPoolSize = 1024 * 1024 * 2;

        private bool isControlBytesEnabled = true;
        private ulong controlDataBytesSent = 0;
        private ulong controlDataBytesRecieved = 0;
        protected ulong bytesSent = 0;
        protected ulong bytesReceived = 0;


        protected bool isConnected = false;
        protected bool isReceiving = false;

        protected uint recieveChunkSize = 1024 * 64;
        protected uint sendChunckSize = 1024 * 64;
        protected bool isChunckingEnabeled = false;
        protected bool isChunkingSupported = false;

        protected bool keepAlive = false;


        protected bool raiseHandledExceptions = false;
        protected bool traceHandledExceptions = false;

        #endregion

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public abstract void Close();

        public abstract void Receive();

        public abstract void ShutDown();

        public abstract int Send(byte[] buffer, int offset, int size);

        public abstract Task SendAsync(byte[] buffer, int offset, int size, CancellationToken ct);


        /// <summary>
        /// Attempts to connect to specified URI.
        /// </summary>
        /// <param name="uri">URI.</param>
        public abstract void Connect(Uri uri);

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether this instance is conttrol bytes enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is conttrol bytes enabled; otherwise, <c>false</c>.
        /// </value>
        [Category("(Connection)")]
        [Description("Indicate whether or not to send and receive control bytes when sending and receiving data.")]
        public bool IsContolBytesEnabled
        {
            get { return isControlBytesEnabled; }
            set { SetProperty(ref isControlBytesEnabled, value); }
        }

        /// <summary>
        /// Gets the control bytes sent.
        /// </summary>
        /// <value>
        /// The control bytes sent.
        /// </value>
        [Browsable(false)]
        [Category("Statistics")]
        [Description("Gets the total amount of control bytes sent during the lifetime of the connection.")]
        public ulong ControlBytesSent { get => controlDataBytesSent; protected set => SetProperty(ref controlDataBytesSent, value); }

        /// <summary>
        /// Gets the control bytes received.
        /// </summary>
        /// <value>
        /// The control bytes received.
        /// </value>
        [Browsable(false)]
        [Category("Statistics")]
        [Description("Gets the total amount of control bytes received during the lifetime of the connection.")]
        public ulong ControlBytesReceived { get => controlDataBytesRecieved; protected set => SetProperty(ref controlDataBytesRecieved, value); }

        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is connected; otherwise, <c>false</c>.
        /// </value>
        [Category("(Connection)")]
        [Description("Gets whether or not whether or not this connection endpoint. Please refer to IsConnecting for connection in progress!")]
        public virtual bool IsConnected { get => isConnected; protected set => SetProperty(ref isConnected, value); }

        /// <summary>
        /// The base type never reports an in-progress connect. Override it where connecting takes
        /// observable time.
        /// </summary>
        [Browsable(false)]
        [Category("(Connection)")]
        [Description("Gets whether or not the connection is currently trying to connect to the remote endpoint. When false then we are either connected or not (check IsConnected).")]
        public virtual bool IsConnecting 
        { 
            get
            {
                // Constant in the base type, so callers must rely on IsConnected here.
                return false;
            }
        }

        /// <summary>
        /// Gets the byte sent.
        /// </summary>
        /// <value>
        /// The byte sent.
        /// </value>
        [Category("Statistics")]
        [Description("Gets the total amount of bytes sent during the lifetime of the connection.")]
        public virtual ulong BytesSent { get => bytesSent; protected set => SetProperty(ref bytesSent, value); }

        /// <summary>
        /// Gets the bytes received.
        /// </summary>
        /// <value>
        /// The byte received.
        /// </value>
        [Category("Statistics")]
        [Description("Gets the total amount of bytes received during the lifetime of the connection.")]
        public virtual ulong BytesReceived { get => bytesReceived; protected set => SetProperty(ref bytesReceived, value); }

        /// <summary>
        /// Gets a value indicating whether this instance is chunking supported.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is chunking supported; otherwise, <c>false</c>.
        /// </value>
        [Browsable(false)]
        [Category("(Connection)")]
        [Description("Gets whether or not it is possible to chunk data using this connection type.")]
        public bool IsChunkingSupported { get => isChunkingSupported; protected set => SetProperty(ref isChunkingSupported, value); }


        /// <summary>
        /// Gets or sets the size of the recieve chunk.
        /// </summary>
        /// <value>
        /// The size of the recieve chunk.
        /// </value>
        /// <exception cref="System.ArgumentException">Invalid chunck size. Minimum value is 8192 bytes;ReceiveChunkSize</exception>
        [Category("Chunking")]
        [Description("Gets or sets the size of each receive chunk during transportation of data. Minimum value is 1024 * 8.")]
        public uint ReceiveChunkSize
        {
            get { return recieveChunkSize; }
            set
            {
                // 8192 bytes is the smallest accepted size. Rejected values throw
                // ArgumentException and leave the current size unchanged.
                if (value < 1024 * 8)
                    throw new ArgumentException("Invalid chunck size. Minimum value is 8192 bytes", "ReceiveChunkSize");

                SetProperty(ref recieveChunkSize, value);
            }
        }

        /// <summary>
        /// Gets or sets the size of the send chunk.
        /// </summary>
        /// <value>
        /// The size of the send chunk.
        /// </value>
        /// <exception cref="System.ArgumentException">Invalid chunck size. Minimum value is 8192 bytes;SendChunkSize</exception>
        [Category("Chunking")]
        [Description("Gets or sets the size of each send chunk during transportation of data. Minimum value is 1024 * 8.")]
        public uint SendChunkSize
        {
            get { return sendChunckSize; }
            set
            {
                // Same 8192-byte minimum as ReceiveChunkSize. A rejected value leaves the current
                // size unchanged.
                if (value < 1024 * 8)
                    throw new ArgumentException("Invalid chunck size. Minimum value is 8192 bytes", "SendChunkSize");

                SetProperty(ref sendChunckSize, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [chunking enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [chunking enabled]; otherwise, <c>false</c>.
        /// </value>
        /// <exception cref="System.ArgumentException">Chunking is not supported by this connection type;IsChunkingEnabled</exception>
        [Category("Chunking")]
        [Description("Gets or sets whether or not chunking of data is enabled during transportation of data.")]
        public bool IsChunkingEnabled
        {
            get { return isChunckingEnabeled; }
            set
            {
                // Throws even when setting false, so an unsupported type can never write this
                // flag. Derived types must set IsChunkingSupported first.
                if (!IsChunkingSupported)
                    throw new ArgumentException("Chunking is not supported by this connection type", "IsChunkingEnabled");

                SetProperty(ref isChunckingEnabeled, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is receiving.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is receiving; otherwise, <c>false</c>.
        /// </value>
        [Browsable(false)]
        [Category("(Connection)")]
        [Description("Gets whether or not the connection is in a receiving state - i.e. prepares itself to receive incoming data.")]
        public bool IsReceiving
        {
            get { lock (OP_LOCK) { return isReceiving; } }
            // SetProperty runs inside OP_LOCK, so change notifications fire while the lock is
            // held. A handler that blocks on another thread taking OP_LOCK would deadlock.
            protected set { lock (OP_LOCK) { SetProperty(ref isReceiving, value); } }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [raise handled exceptions].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [raise handled exceptions]; otherwise, <c>false</c>.
        /// </value>
        [Category("Exception Handling")]
        [Description("Gets or sets if exceptions should be raised or not.")]
        public bool RaiseHandledExceptions
        {
            get { return raiseHandledExceptions; }
            set { SetProperty(ref raiseHandledExceptions, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [trace handled exceptions].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [trace handled exceptions]; otherwise, <c>false</c>.
        /// </value>
        [Category("Exception Handling")]
        [Description("Gets or sets if exceptions should be traced to the 'Trace Window' in Visual Studio or to the 'DebugView TraceListener'.")]
        public bool TraceHandledExceptions
        {
            get { return traceHandledExceptions; }
            set { SetProperty(ref traceHandledExceptions, value); }
        }


        #endregion


        #region Protected Memebers

        /// <summary>
        /// Takes a buffer with the specified size.
        /// </summary>
        /// <param name="bufferSize">Size of the buffer.</param>
        protected virtual byte[] TakeBuffer(int bufferSize)
        {
            // The shared pool may hand back an array longer than bufferSize. Callers must track
            // their own length and never use buffer.Length as the data size.
            return ArrayPool<byte>.Shared.Rent(bufferSize);
        }


        /// <summary>
        /// Returns the specified buffer to the buffer manager.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        protected virtual void ReturnBuffer(byte[] buffer)
        {
            // The array must not be touched after this call, because the pool can give it to
            // another renter.
            ArrayPool<byte>.Shared.Return(buffer);
        }

        /// <summary>
        /// Raises the endpoint contacted event.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        protected void RaiseConnectedEvent(EndPoint endpoint)
        {
            // A null endpoint is rejected before any handler runs.
            if (endpoint == null)
                throw new ArgumentNullException("endpoint");

            EventHandler<ConnectDisconnectEventArgs> handler = EndpointConnected;
            if (handler != null)
            {
                var args = new ConnectDisconnectEndpointEventArgs(endpoint);

                try
                {
                    // Handler failures that surface as AggregateException are routed through
                    // OnHandledException instead of reaching the caller.
                    ParallelEx.ParallelInvoke<ConnectDisconnectEventArgs>(this, handler, args);
                }
                catch (AggregateException aex)
                {
                    // The failure is traced or raised only as far as the two exception-handling
                    // flags allow.
                    OnHandledException(aex);
                }
            }
        }

        /// <summary>
        /// Raises the endpoint disconnected event.
        /// </summary>
        protected void RaiseDisconnectedEvent()
        {
            EventHandler<ConnectDisconnectEventArgs> handler = EndpointDisconnected;
            if (handler != null)
            {
                var args = new ConnectDisconnectEventArgs();

                try
                {
                    // Same failure handling as the connect event.
                    ParallelEx.ParallelInvoke<ConnectDisconnectEventArgs>(this, handler, args);
                }
                catch (AggregateException aex)
                {
                    OnHandledException(aex);
                }
            }
        }

        /// <summary>
        /// Raises the exception event.
        /// </summary>
        /// <param name="ex">The ex.</param>
        protected void RaiseExceptionEvent(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            // Copied to a local so a handler unsubscribing concurrently cannot null the field
            // between the check and the call.
            EventHandler<CoreLib.ExceptionEventArgs> handler = Exception;
            if (handler != null)
            {
                var args = new CoreLib.ExceptionEventArgs(ex);

                try
                {
                    ParallelEx.ParallelInvoke<CoreLib.ExceptionEventArgs>(this, handler, args);
                }
                catch (AggregateException aex)
                {
                    // Only traced here, never passed back to OnHandledException. That would
                    // re-enter this method and could loop on a failing Exception handler.
                    if (TraceHandledExceptions)
                        Trace.WriteLine(string.Format("{0} : {1}", this.GetType(), aex));
                }
            }
        }

        /// <summary>
        /// Raises the data sending event.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="totalSent">The total sent.</param>
        /// <param name="totalDataSize">Total size of the data.</param>
        /// <param name="dataLeft">The data left.</param>
        protected void RaiseDataSendingEvent(EndPoint endpoint, byte[] buffer, int offset, int totalSent, int totalDataSize, int dataLeft, DataFlags flags = DataFlags.Default)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            var args = new SendReceiveArgs(buffer, offset, totalSent, totalDataSize, dataLeft, flags);
            // Invoked synchronously on the sending thread. Unlike the connect and disconnect
            // events, a handler exception propagates to the caller.
            Sending?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the data receiving event.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="totalReceived">The total received.</param>
        /// <param name="totalDataSize">Total size of the data.</param>
        /// <param name="dataLeft">The data left.</param>
        protected void RaiseDataReceivingEvent(EndPoint endpoint, byte[] buffer, int offset, int totalReceived, int totalDataSize, int dataLeft, DataFlags flags = DataFlags.Default)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            var args = new SendReceiveArgs(buffer, offset, totalReceived, totalDataSize, dataLeft, flags);
            // Synchronous on the receiving thread. Handler exceptions propagate into the receive
            // path.
            Receiving?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the data sent event.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="dataSize">Size of the data.</param>
        protected void RaiseDataSentEvent(EndPoint endpoint, byte[] buffer, int offset, int dataSize, DataFlags flags = DataFlags.Default)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            var args = new SentReceivedEventArgs(buffer, offset, dataSize, flags);
            // Handlers get the caller's buffer, so they must read it before the sender reuses or
            // returns it.
            Sent?.Invoke(this, args);
        }

        /// <summary>
        /// Raises the data received event.
        /// </summary>
        /// <param name="endpoint">The endpoint.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="dataSize">Size of the data.</param>
        protected void RaiseDataReceivedEvent(EndPoint endpoint, byte[] buffer, int offset, int dataSize, DataFlags flags = DataFlags.Default)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            var args = new SentReceivedEventArgs(buffer, offset, dataSize, flags);
            // Handlers get the receive buffer, so they must copy any data they keep beyond the
            // call.
            Received?.Invoke(this, args);
        }


        /// <summary>
        /// Triggers when an internal command handles an exception that would normally do nothing about it. Instead this method is called so the application
        /// controlling the command can take appropriate actions and raise the handled exception if it chooses to do so.
        /// </summary>
        /// <param name="ex">The ex.</param>
        protected void OnHandledException(Exception ex)
        {
            if (ex == null)
                throw new ArgumentNullException("ex");

            // Both flags default to false. With neither set, the exception is silently dropped.
            if (TraceHandledExceptions)
                Trace.WriteLine(string.Format("{0} : {1}", this.GetType(), ex));

            if (RaiseHandledExceptions)
                RaiseExceptionEvent(ex);
        }

        #endregion


    }
}
