using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ServerService
{
    /// <summary>
    /// Hands a client web socket (/ws/client) to the service, which runs it as a host connection until it closes.
    /// </summary>
    public class ClientWebSocketHandler
    {
        public Task OnConnectedAsync(HttpContext httpContext, WebSocket webSocket, CancellationToken cancellationToken = default)
        {
            return Service.Current.AddClientWebSocketConnection(httpContext, webSocket, cancellationToken);
        }
    }
}
