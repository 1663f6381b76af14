/*
 * Wraps an already accepted WebSocket as a server-side connection that cannot dial out.
 */
using System;
using System.Net.WebSockets;

namespace NetLib
{
    public sealed class ServerWebSocketConnection : WebSocketConnectionBase
    {
        public ServerWebSocketConnection(WebSocket webSocket) : base(webSocket)
        {
            // Any socket state other than Open leaves the connection marked as disconnected.
            IsConnected = webSocket.State == WebSocketState.Open;
        }

        public override void Connect(Uri uri)
        {
            throw new NotSupportedException("A server connection cannot connect to a remote endpoint.");
        }
    }
}
