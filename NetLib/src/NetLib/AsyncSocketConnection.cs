/*
 * Receives length-prefixed messages asynchronously over a socket, reusing one SocketAsyncEventArgs
 * for every read. Receive sets up the args with a header-sized pooled buffer and starts the first
 * read. Each completion goes to ProcessReceive, whether it arrives through IOCompleted or inline
 * when ReceiveAsync finishes synchronously. ProcessReceive switches between two states kept in the
 * SendReceiveInfoToken: collecting the header that holds the Int32 body size, then collecting that
 * many body bytes into a pooled buffer, raising receiving and received events as it goes. On a
 * close or an error it clears the connection flags, and ReleaseReceieveArgs returns the current
 * buffer and disposes the args, so Receive can be called again.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace NetLib
{
    public class AsyncSocketConnection : SocketConnection
    {
        /// <summary>
        /// Created by Receive and shared by every read of the loop until ReleaseReceieveArgs
        /// disposes it and sets it back to null.
        /// </summary>
        private SocketAsyncEventArgs ReceiveEventArg { get; set; }

        public AsyncSocketConnection(Socket socket) : base(socket)
        {
            // ProcessReceive reads the body in whatever pieces the socket delivers, not in fixed
            // chunks.
            IsChunkingSupported = false;
        }

        public override void Receive()
        {
            lock (OP_LOCK)
            {
                // Only one receive loop may run per connection, because every read shares
                // ReceiveEventArg and its token.
                if (IsReceiving)
                {
                    throw new ArgumentException("Receiving is already started on this connection.");
                }

                // Clears args left by a loop that already ended, so their pooled buffer goes back
                // before a new one is taken.
                ReleaseReceieveArgs();

                var receiveEventArg = ReceiveEventArg = new SocketAsyncEventArgs();
                receiveEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(IOCompleted);
                byte[] buff = TakeBuffer(CONTROL_MESSAGE_SIZE);
                receiveEventArg.SetBuffer(buff, 0, CONTROL_MESSAGE_SIZE);
                // The token keeps its own buffer reference because ProcessReceive swaps buffers
                // between header and body and needs the current one to parse, report and return.
                receiveEventArg.UserToken = new SendReceiveInfoToken { Buffer = buff };
                // Set before the read starts: a synchronous completion may run cleanup at once,
                // and setting it afterwards would overwrite that false.
                IsReceiving = true;

                // ReceiveAsync returns false when it completed synchronously; Completed is not
                // raised then, so the result is handled here.
                if (!Socket.ReceiveAsync(receiveEventArg))
                {
                    ProcessReceive(receiveEventArg);
                }
            }
        }

        private void ReleaseReceieveArgs()
        {
            lock (OP_LOCK)
            {
                // Reset args
                if (ReceiveEventArg != null)
                {
                    // This is whichever buffer the loop held last, header or body.
                    var buffer = ReceiveEventArg.Buffer;

                    if (buffer != null)
                    {
                        ReturnBuffer(buffer);
                    }

                    ReceiveEventArg.Dispose();
                    ReceiveEventArg.UserToken = null;
                    // A new delegate over the same method and instance compares equal, so this
                    // removes the handler added in Receive.
                    ReceiveEventArg.Completed -= new EventHandler<SocketAsyncEventArgs>(IOCompleted);
                    ReceiveEventArg = null;
                }
            }
        }

        private void IOCompleted(object sender, SocketAsyncEventArgs e)
        {
            // determine which type of operation just completed and call the associated handler
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                    ProcessReceive(e);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        private void ProcessReceive(SocketAsyncEventArgs eventArgs)
        {
            var cleanup = false;

            try
            {
                if (eventArgs.SocketError == SocketError.Success)
                {
                    // Zero bytes on a successful read means the remote side closed gracefully,
                    // which leads to cleanup.
                    if (eventArgs.BytesTransferred > 0)
                    {
                        var userToken = eventArgs.UserToken as SendReceiveInfoToken;

                        // Header incomplete: read the rest right after the bytes already received,
                        // e.g. if a read at offset 0 returns 1 byte, the next starts at offset 1
                        // for CONTROL_MESSAGE_SIZE - 1 bytes.
                        if (!userToken.IsSizeReceived && eventArgs.Offset + eventArgs.BytesTransferred < CONTROL_MESSAGE_SIZE)
                        {
                            // Continue reading the remaining bytes of the data size
                            eventArgs.SetBuffer(eventArgs.Offset + eventArgs.BytesTransferred, CONTROL_MESSAGE_SIZE - eventArgs.Offset - eventArgs.BytesTransferred);
                        }
                        else if (!userToken.IsSizeReceived)
                        {
                            // Get data size
                            var buffer = userToken.Buffer;
                            // Decoded with BitConverter in the machine's byte order, matching
                            // InternalSend, which encodes it with BitConverter.GetBytes.
                            var dataSize = BitConverter.ToInt32(buffer, 0);
                            // Negative sizes or sizes above MAX_MESSAGE_SIZE are rejected before a
                            // buffer that large is taken; the catch below then ends the loop.
                            if (dataSize < 0 || dataSize > MAX_MESSAGE_SIZE)
                                throw new Exception($"Invalid message size {dataSize}.");
                            // Update stats
                            ControlBytesReceived += (ulong)CONTROL_MESSAGE_SIZE;
                            // Raise events
                            RaiseDataReceivingEvent(Socket.RemoteEndPoint, buffer, 0, CONTROL_MESSAGE_SIZE, CONTROL_MESSAGE_SIZE, 0, DataFlags.Chuncking | DataFlags.ControlMessage);
                            RaiseDataReceivedEvent(Socket.RemoteEndPoint, buffer, 0, CONTROL_MESSAGE_SIZE, DataFlags.Chuncking | DataFlags.ControlMessage);
                            // Return buffer to pool
                            ReturnBuffer(buffer);
                            // Set Data data information
                            userToken.TotalMessageSize = dataSize;
                            userToken.TotalTransfered = 0;
                            userToken.IsSizeReceived = true;
                            // Reset buffer to buffer large enough to hold the message data
                            var buff = TakeBuffer(dataSize);
                            userToken.Buffer = buff;
                            // The token is now in body state; the next read fills the new buffer
                            // from offset 0.
                            eventArgs.SetBuffer(buff, 0, dataSize);
                        }
                        else
                        {
                            // Get last bytes transfered
                            var lastTransferred = eventArgs.BytesTransferred;
                            // Get totla data size
                            var totalSize = userToken.TotalMessageSize;
                            // Get total received - using local variables for better performance
                            var prevReceived = userToken.TotalTransfered;
                            var newReceived = userToken.TotalTransfered = userToken.TotalTransfered + lastTransferred;
                            // DateLeft is read only after this read has advanced TotalTransfered;
                            // zero is taken as the whole body having arrived.
                            var left = userToken.DateLeft;
                            // Update total received
                            userToken.TotalTransfered = newReceived;
                            // Get buffer
                            var buffer = userToken.Buffer;

                            // Raise events
                            RaiseDataReceivingEvent(Socket.RemoteEndPoint, buffer, prevReceived, newReceived, totalSize, left, DataFlags.Default);

                            // Check if all data has been received
                            if (left == 0)
                            {
                                // Raise events
                                RaiseDataReceivedEvent(Socket.RemoteEndPoint, buffer, 0, totalSize, DataFlags.Default);
                                // Return buffer to pool
                                ReturnBuffer(buffer);
                                // Reset header buffer
                                var newBuffer = TakeBuffer(sizeof(int));
                                // Back to header state with a fresh pooled buffer and the counters
                                // reset for the next message.
                                userToken.Buffer = newBuffer;
                                // Set Data data information
                                userToken.IsSizeReceived = false;
                                userToken.TotalMessageSize = 0;
                                userToken.TotalTransfered = 0;
                                // Reset buffer to buffer large enough to hold the control data
                                eventArgs.SetBuffer(newBuffer, 0, CONTROL_MESSAGE_SIZE);
                            }
                            else
                            {
                                // Partial body: continue in the same buffer just past the received
                                // bytes, asking only for the remaining count.
                                eventArgs.SetBuffer(newReceived, left);
                            }
                        }

                        // Read if no data is being transfered to complete specified transmittion
                        if (!Socket.ReceiveAsync(eventArgs))
                        {
                            // A synchronous completion is handled recursively here, since no
                            // Completed event will follow.
                            ProcessReceive(eventArgs);
                        }

                    }
                    else
                    {
                        cleanup = true;
                    }
                }
                else
                {
                    // Thrown so the catch reports the socket error and triggers cleanup like any
                    // other failure.
                    throw new SocketException((int)eventArgs.SocketError);
                }
            }
            catch (Exception e)
            {
                cleanup = true;
                RaiseExceptionEvent(e);
            }
            finally
            {
                // Runs for a graceful close or any exception, leaving the connection disconnected
                // and not receiving, with the args released.
                if (cleanup)
                {
                    IsConnected = false;
                    IsReceiving = false;
                    ReleaseReceieveArgs();
                }
            }
        }

    }
}
