using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace NetLib
{
    public sealed class ClientWebSocketConnection : WebSocketConnectionBase
    {
        /// <summary>
        /// Cached so GetSocket looks up the non-public property on the ClientWebSocket type itself
        /// rather than on a possibly derived runtime type.
        /// </summary>
        private static readonly Type WEB_SOCKET_CLIENT_TYPE = typeof(ClientWebSocket);
        private static readonly Assembly SYSTEM_NET_ASSEMBLY = typeof(ClientWebSocket).Assembly;

        /// <summary>
        /// Walks non-public runtime members by name: ConnectedWebSocket, then _stream, then
        /// _connection, then _socket. If any member is absent, GetProperty or GetField returns null
        /// and the chained GetValue throws NullReferenceException. Only valid after a successful
        /// connect.
        /// </summary>
        public static Socket GetSocket(ClientWebSocket webSocket)
        {
            var cws = (WebSocket)WEB_SOCKET_CLIENT_TYPE.GetProperty("ConnectedWebSocket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(webSocket);
            var _stream = cws.GetType().GetField("_stream", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(cws);
            var _connection = _stream.GetType().GetField("_connection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_stream);
            return (Socket)_connection.GetType().GetField("_socket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_connection);
        }

        public Socket Socket => GetSocket((ClientWebSocket)_webSocket);

        /// <summary>
        /// The callback accepts a server certificate only when the TLS policy check reports no
        /// errors at all.
        /// </summary>
        public ClientWebSocketConnection() : base(new ClientWebSocket())
        {
            ((ClientWebSocket)_webSocket).Options.RemoteCertificateValidationCallback =
            (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
        }


        /// <summary>
        /// Connects to a remote server.
        /// </summary>
        /// <param name="uri">The URI of the WebSocket server to connect to.</param>
        public override void Connect(Uri uri)
        {
            // Blocks the caller until the handshake finishes, with no way to cancel. Any connect
            // exception propagates unwrapped.
            ConnectAsync(uri, default).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Connects the async.
        /// </summary>
        /// <param name="uri">The URI.</param>
        public async Task ConnectAsync(Uri uri, CancellationToken ct)
        {
            await ((ClientWebSocket)_webSocket).ConnectAsync(uri, ct);
            // Set only after the awaited connect returns. A failed or cancelled connect leaves
            // IsConnected false.
            IsConnected = true;
        }

        /// <summary>
        /// Adds a http header to be sent during the connecting stage
        /// </summary>
        /// <param name="header"> The http header to set.</param>
        /// <param name="value">The value of the http header to be sent. If the value is null or empty string then the http header will not be sent.</param>
        public void SetRequestHeader(string header, string value)
        {
            ((ClientWebSocket)_webSocket).Options.SetRequestHeader(header, value);
        }

    }
}
