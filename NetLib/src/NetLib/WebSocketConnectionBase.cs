using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace NetLib
{
    /// <summary>
    /// Connection over a web socket. Each payload travels as one binary web socket message, so no length header is added.
    /// </summary>
    public abstract class WebSocketConnectionBase : ConnectionBase
    {
        protected readonly WebSocket _webSocket;
        /// <summary>
        /// Only one send may be pending on a web socket at a time. A semaphore is used because it
        /// can be held across an await and a lock cannot.
        /// </summary>
        private readonly SemaphoreSlim SEND_LOCK = new SemaphoreSlim(1, 1);
        private readonly object STATE_LOCK = new object();

        protected WebSocketConnectionBase(WebSocket webSocket)
        {
            _webSocket = webSocket ?? throw new ArgumentNullException(nameof(webSocket));
        }

        /// <summary>
        /// Raises EndpointDisconnected when the connection stops being connected.
        /// </summary>
        public override bool IsConnected
        {
            get => base.IsConnected;
            protected set
            {
                bool disconnected;
                lock (STATE_LOCK)
                {
                    // Only a change from true to false raises an event; becoming connected raises
                    // none.
                    disconnected = base.IsConnected && !value;
                    base.IsConnected = value;
                }

                if (disconnected)
                    RaiseDisconnectedEvent();
            }
        }

        public override int Send(byte[] buffer, int offset, int size)
        {
            // Blocks until the whole message is sent, so the full size is returned.
            SendAsync(buffer, offset, size, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
            return size;
        }

        public override async Task SendAsync(byte[] buffer, int offset, int size, CancellationToken ct)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            await SEND_LOCK.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _webSocket.SendAsync(new ArraySegment<byte>(buffer, offset, size), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
                BytesSent += (ulong)size;
            }
            catch
            {
                // After a failed send the state follows the socket, raising EndpointDisconnected
                // if it is no longer open.
                IsConnected = _webSocket.State == WebSocketState.Open;
                throw;
            }
            finally
            {
                SEND_LOCK.Release();
            }

            // Raised outside SEND_LOCK and only after a successful send.
            RaiseDataSendingEvent(null, buffer, offset, size, size, 0);
            RaiseDataSentEvent(null, buffer, offset, size);
        }

        /// <summary>
        /// Starts receiving in the background.
        /// </summary>
        public override void Receive()
        {
            // The task is not awaited: errors other than cancellation are reported through the
            // exception event.
            _ = ReceiveAsync(CancellationToken.None);
        }

        /// <summary>
        /// Receives messages until the web socket closes, fails or the token is cancelled. Each complete message raises Received.
        /// </summary>
        public async Task ReceiveAsync(CancellationToken ct)
        {
            lock (OP_LOCK)
            {
                if (IsReceiving)
                    throw new ArgumentException("Receiving is already started on this connection.");

                IsReceiving = true;
            }

            var buffer = TakeBuffer((int)ReceiveChunkSize);
            try
            {
                while (_webSocket.State == WebSocketState.Open)
                {
                    var size = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        // Checked before each read so a read never gets an empty segment. Each
                        // step doubles the size: a 10000-byte message in a 4096-byte buffer grows
                        // it to 8192, then to 16384.
                        if (size == buffer.Length)
                        {
                            // Grow the buffer to hold a message larger than the current one.
                            var larger = TakeBuffer(buffer.Length * 2);
                            Buffer.BlockCopy(buffer, 0, larger, 0, size);
                            ReturnBuffer(buffer);
                            buffer = larger;
                        }

                        result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, size, buffer.Length - size), ct).ConfigureAwait(false);

                        // A close frame carries no payload, so it is neither counted nor reported.
                        if (result.MessageType == WebSocketMessageType.Close)
                            break;

                        size += result.Count;
                        BytesReceived += (ulong)result.Count;
                        // Reports each fragment: its offset in the buffer, its length and the
                        // total received so far.
                        RaiseDataReceivingEvent(null, buffer, size - result.Count, result.Count, size, 0);
                    }
                    while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // CloseReceived means the peer started the close; answering it completes
                        // the handshake.
                        if (_webSocket.State == WebSocketState.CloseReceived)
                            await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct).ConfigureAwait(false);
                        break;
                    }

                    RaiseDataReceivedEvent(null, buffer, 0, size);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without raising the exception event; the finally block
                // still runs.
                throw;
            }
            catch (Exception ex)
            {
                RaiseExceptionEvent(ex);
            }
            finally
            {
                ReturnBuffer(buffer);
                IsReceiving = false;
                // Any end of the loop, whether a close, an error or cancellation, leaves the
                // connection disconnected.
                IsConnected = false;
            }
        }

        /// <summary>
        /// Starts the closing handshake.
        /// </summary>
        public override void ShutDown()
        {
            // CloseOutputAsync is allowed only in these two states; in any other state nothing is
            // done.
            if (_webSocket.State == WebSocketState.Open || _webSocket.State == WebSocketState.CloseReceived)
                _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public override void Close()
        {
            // Abort drops the connection at once, without a closing handshake.
            _webSocket.Abort();
            _webSocket.Dispose();
            IsConnected = false;
        }
    }
}
