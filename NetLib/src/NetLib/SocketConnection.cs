using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetLib
{
    public class SocketConnection : SocketConnectionBase
    {
        protected static readonly int MAX_UDP_MESSAGE_SIZE = 1024 * 64;
        protected static readonly int MAX_MESSAGE_SIZE = 1024 * 1024 * 1024;
        private readonly object SEND_LOCK = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SocketConnection"/> class.
        /// </summary>
        public SocketConnection(Socket socket) : base(socket)
        {
            IsChunkingSupported = true;

            if (socket.SocketType == SocketType.Dgram)
            {
                IsContolBytesEnabled = false;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:SocketConnection"/> class.
        /// </summary>
        public SocketConnection()
        {
            IsChunkingSupported = true;
        }

        public SocketConnection(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) : this(new Socket(addressFamily, socketType, protocolType))
        {

        }


        private IAsyncResult AcceptResult { get; set; }

        /// <summary>
        /// Accepts the connections.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        /// <param name="backLog">The back log.</param>
        public virtual void AcceptConnections(string address, int port, int backLog)
        {
            var localEP = new IPEndPoint(IPAddress.Parse(address), port);
            AcceptConnections(localEP, backLog);
        }

        /// <summary>
        /// Accepts the connections.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="port">The port.</param>
        /// <param name="backLog">The back log.</param>
        public virtual void AcceptConnections(IPAddress address, int port, int backLog)
        {
            var localEP = new IPEndPoint(address, port);
            AcceptConnections(localEP, backLog);
        }

        /// <summary>
        /// Accepts the connections.
        /// </summary>
        /// <param name="localEP">The local ep.</param>
        /// <param name="backLog">The back log.</param>
        /// <exception cref="System.ArgumentNullException">localEP</exception>
        public virtual void AcceptConnections(EndPoint localEP, int backLog)
        {
            if (localEP == null)
                throw new ArgumentNullException("localEP");

            Bind(localEP);
            Listen(backLog);
            AcceptAsync();
        }


        /// <summary>
        /// Accepts the async.
        /// </summary>
        protected virtual void AcceptAsync()
        {
            AcceptAsync(Socket);
        }

        /// <summary>
        /// Accepts the async.
        /// </summary>
        /// <param name="socket">The socket.</param>
        /// <exception cref="System.ArgumentNullException">socket</exception>
        protected virtual void AcceptAsync(Socket socket)
        {
            if (socket == null)
                throw new ArgumentNullException("socket");

            AcceptResult = socket.BeginAccept(new AsyncCallback(AcceptCallBack), socket);
        }

        protected void ValidateConfiguration()
        {
            if (Socket.SocketType == SocketType.Dgram)
            {
                if (IsContolBytesEnabled)
                {
                    throw new NotSupportedException("Control bytes not supported on DataGram connections.");
                }

                if (IsChunkingEnabled)
                {
                    throw new NotSupportedException("Chuncking not supported on DataGram connections.");
                }
            }
        }


        /// <summary>
        /// Internals the send.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="size">The size.</param>
        /// <param name="socketFlags">The socket flags.</param>
        protected override int InternalSend(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            var totalSent = 0;
            var dataSize = size;

            try
            {
                lock (SEND_LOCK) // Stream-protocols, such as TCP, keep data in the stream exactly the same order it is sent (FIFO) - we need to ensure this.
                {
                    #region Send Control Data

                    // Send control message (if enabled)
                    if (IsContolBytesEnabled)
                    {
                        // Create control message
                        byte[] sizeBuff = BitConverter.GetBytes(dataSize);
                        // Get control buffer from pool
                        var controlBuffer = TakeBuffer(CONTROL_MESSAGE_SIZE);

                        try
                        {
                            // Copy control message to buffer
                            System.Buffer.BlockCopy(sizeBuff, 0, controlBuffer, 0, CONTROL_MESSAGE_SIZE);

                            // Send control message
                            if (Socket.Send(controlBuffer, CONTROL_MESSAGE_SIZE, SocketFlags.None) < CONTROL_MESSAGE_SIZE)
                            {
                                throw new Exception("Could not send control bytes header. The amount sent was less than requested.");
                            }

                            ControlBytesSent += (ulong)CONTROL_MESSAGE_SIZE;

                            // Raise sent/sending events
                            RaiseDataSendingEvent(Socket.RemoteEndPoint, sizeBuff, 0, CONTROL_MESSAGE_SIZE, CONTROL_MESSAGE_SIZE, 0, DataFlags.Chuncking | DataFlags.ControlMessage);
                            RaiseDataSentEvent(Socket.RemoteEndPoint, sizeBuff, 0, CONTROL_MESSAGE_SIZE, DataFlags.Chuncking | DataFlags.ControlMessage);
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            ReturnBuffer(controlBuffer);
                        }
                    }

                    #endregion

                    // Get buffer for actual data
                    var buff = TakeBuffer(dataSize);

                    try
                    {
                        // Amount sent by the last send call
                        var lastSent = 0;
                        // Set total data size
                        var left = size;
                        // Set send size which will change if chunking is enabled
                        var sendingSize = size;
                        // THe send offset
                        var currentOffset = 0;
                        // Buffer offset used while sending chunks
                        var bufferOffset = 0;
                        // Data size left to send
                        var dataLeft = 0;

                        // Copy data to buffer
                        System.Buffer.BlockCopy(buffer, offset, buff, 0, size);

                        #region Send Data

                        // Continue until all data has been sent
                        while (left > 0)
                        {
                            // Check if message chunking is enabled
                            if (IsChunkingEnabled)
                            {
                                sendingSize = (int)SendChunkSize;
                            }

                            // Ensure datasize does not exceed maximum data size
                            dataLeft = left < sendingSize ? left : sendingSize;
                            // Send data
                            lastSent = Socket.Send(buff, currentOffset, dataLeft, SocketFlags.None);

                            // Get offset for sent bytes
                            bufferOffset = currentOffset;
                            // Increase current offset
                            currentOffset += lastSent;
                            // Increase total bytes sent
                            totalSent += lastSent;
                            // Decrease amount of data left to send 
                            left -= lastSent;
                            BytesSent += (ulong)lastSent;

                            // Raise each time a chunk of data has been sent
                            RaiseDataSendingEvent(Socket.RemoteEndPoint, buff, bufferOffset, lastSent, size, left);
                        }

                        #endregion




                        // Raise to indicate all data has been sent
                        RaiseDataSentEvent(Socket.RemoteEndPoint, buff, 0, size);
                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        ReturnBuffer(buff);
                    }

                }
            }
            catch
            {
                // If we get an exception we are no longer connected because the 'Sockets.Send()' always blocks until all data has been transferred - unless we 
                // use a server socket in which case we would provide flags for sending.
                IsConnected = false;
                throw;
            }

            // By default we always return the total amount of bytes sent
            return totalSent;
        }

        protected override int InternalSendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEp)
        {
            ValidateConfiguration();

            var buff = TakeBuffer(size);
            try
            {
                // Copy data to buffer
                System.Buffer.BlockCopy(buffer, offset, buff, 0, size);
                // Send data
                var length = Socket.SendTo(buff, 0, size, socketFlags, remoteEp);
                // Raise events
                RaiseDataSendingEvent(remoteEp, buff, 0, length, size, size - length);
                RaiseDataSentEvent(remoteEp, buff, 0, length);

                return length;
            }
            catch
            {
                throw;
            }
            finally
            {
                ReturnBuffer(buff);
            }
        }

        protected override int ReceiveInternal(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            var totalReceived = 0;
            var buff = TakeBuffer(size);
            try
            {
                var bufferOffset = 0;
                var currentOffset = 0;
                var recieveSize = 0;
                var recieveLeft = size;
                var chuncSize = size;

                while (recieveLeft > 0)
                {
                    if (IsChunkingEnabled)
                    {
                        chuncSize = (int)ReceiveChunkSize;
                    }

                    recieveSize = chuncSize > recieveLeft ? recieveLeft : chuncSize;

                    var lastTransferred = Socket.Receive(buff, currentOffset, recieveSize, socketFlags);

                    // Check if any data was transfered with last receive call - if not the connection was closed gracefully - otherwise a exception would be thrown (see below).
                    if (lastTransferred == 0)
                    {
                        break;
                    }



                    bufferOffset = currentOffset;
                    currentOffset += lastTransferred;
                    totalReceived += lastTransferred;
                    recieveLeft -= lastTransferred;
                    BytesReceived += (ulong)lastTransferred;

                    RaiseDataReceivingEvent(Socket.RemoteEndPoint, buff, bufferOffset, lastTransferred, size, recieveLeft);
                }

                // The amount transfered should normally be equal to 'size', but when gracefully shut down 0 could be returned and if a timeout occured we would not end up here but in the exception clause below.
                if (totalReceived == size)
                {
                    RaiseDataReceivedEvent(Socket.RemoteEndPoint, buff, 0, totalReceived);

                    // If the supplied buffer is null we return the buffer containing the receive data.
                    if (buffer != null)
                    {
                        // Copy data back
                        System.Buffer.BlockCopy(buff, 0, buffer, offset, size);
                    }
                }
                else
                {
                    // Connection gracefulle shutdown if data size is not equal to receive size.
                    IsConnected = false;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                ReturnBuffer(buff);
            }

            return totalReceived;
        }

        /// <summary>
        /// Internals the receive from.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="size">The size.</param>
        /// <param name="socketFlags">The socket flags.</param>
        /// <param name="remoteEP">The remote ep.</param>
        protected override int ReceiveFromInternal(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            ValidateConfiguration();

            var lastTransferred = 0;
            var buff = TakeBuffer(size);
            try
            {
                // No messages received - i.e the server closed the connection
                lastTransferred = Socket.ReceiveFrom(buff, size, SocketFlags.None, ref remoteEP);

                if (lastTransferred == 0 && Socket.SocketType != SocketType.Dgram)
                {
                    // Connection closed.
                    IsConnected = false;
                    return lastTransferred;
                }

                var bytesLeft = size - lastTransferred;
                BytesReceived += (uint)lastTransferred;

                RaiseDataReceivingEvent(remoteEP, buff, 0, lastTransferred, size, bytesLeft);
                RaiseDataReceivedEvent(remoteEP, buff, 0, lastTransferred);

                // If the supplied buffer is null we return the buffer containing the receive data.
                if (buffer != null)
                {
                    // Copy data back
                    System.Buffer.BlockCopy(buff, 0, buffer, offset, size);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                ReturnBuffer(buff);
            }

            return lastTransferred;
        }

        protected override void OnReceiveFromWorker()
        {
            EndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                try
                {
                    // Ensure that the buffer is of max lenght so the entire block can be filled.
                    // No messages received - i.e the server closed the connection

                    if (ReceiveFromInternal(null, 0, SocketConnection.MAX_UDP_MESSAGE_SIZE, SocketFlags.None, ref endpoint) == 0 && Socket.SocketType != SocketType.Dgram)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Raise general exception (the decision to a closed connection is handled based on the state of the socket).
                    RaiseExceptionEvent(ex);
                    // Exit while loop
                    break;
                }
            }
        }


        /// <summary>
        /// Called when [receive worker] is executed from the background thread and the 'IsReceiving' has been set to 'TRUE'. This will execute repeatingly until either 'IsReceiving' is false or 
        /// the local object is terminated independently - which would be considered an exception base don 'Socket.Receive()' not yielding appropriate results.
        /// </summary>
        protected override void OnReceiveWorker()
        {
            while (true)
            {
                // Get buffer for control bytes
                byte[] controlBuff = TakeBuffer(CONTROL_MESSAGE_SIZE);

                try
                {
                    // Blocking call until connection is closed - will return 0 bytes.
                    var lastTransferred = Socket.Receive(controlBuff, CONTROL_MESSAGE_SIZE, SocketFlags.None);
                    var headerReceived = lastTransferred;

                    // Keep reading until the whole control header has arrived
                    while (lastTransferred > 0 && headerReceived < CONTROL_MESSAGE_SIZE)
                    {
                        lastTransferred = Socket.Receive(controlBuff, headerReceived, CONTROL_MESSAGE_SIZE - headerReceived, SocketFlags.None);
                        headerReceived += lastTransferred;
                    }

                    // Connection closed
                    if (lastTransferred == 0)
                    {
                        // Connection closed.
                        IsConnected = false;

                        // Break while loop, we are no longer receiving
                        break;
                    }

                    ControlBytesReceived += (uint)CONTROL_MESSAGE_SIZE;
                    RaiseDataReceivingEvent(Socket.RemoteEndPoint, controlBuff, 0, headerReceived, CONTROL_MESSAGE_SIZE, 0, DataFlags.Chuncking | DataFlags.ControlMessage);
                    RaiseDataReceivedEvent(Socket.RemoteEndPoint, controlBuff, 0, CONTROL_MESSAGE_SIZE, DataFlags.Chuncking | DataFlags.ControlMessage);

                    // Convert control bytes back into message size
                    var dataSize = BitConverter.ToInt32(controlBuff, 0);
                    if (dataSize < 0 || dataSize > MAX_MESSAGE_SIZE)
                        throw new Exception($"Invalid message size {dataSize}.");

                    // We cannot reuse the same buffer when we have read the control bytes if we do not want to use a large buffer
                    lastTransferred = ReceiveInternal(null, 0, dataSize, SocketFlags.None);

                    // Connection closed
                    if (lastTransferred == 0)
                    {
                        // Connection closed.
                        IsConnected = false;

                        // Break while loop, we are no longer receiving
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Raise general exception (the decision to a closed connection is handled based on the state of the socket).
                    RaiseExceptionEvent(new Exception("Failed receiving data from remote host.", ex));
                    IsConnected = false;

                    // Break while loop, we are no longer receiving
                    break;
                }
                finally
                {
                    ReturnBuffer(controlBuff);
                }
            }
        }

        /// <summary>
        /// Accepts the call back.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        protected virtual void AcceptCallBack(IAsyncResult asyncResult)
        {
            try
            {
                var socket = asyncResult.AsyncState as Socket;

                try
                {
                    var newSocket = socket.EndAccept(asyncResult);
                    RaiseNewConnectionEvent(newSocket);
                }
                catch (Exception ex)
                {
                    OnHandledException(new Exception("Accepting client connection failed.", ex));
                }

                // Retry acceptance
                AcceptAsync(socket);
            }
            catch (ObjectDisposedException odEx)
            {
                OnHandledException(odEx);
            }
            catch (Exception ex)
            {
                RaiseExceptionEvent(new Exception("Accepting callback on a connection socket failed.", ex));
            }
        }
    }
}
