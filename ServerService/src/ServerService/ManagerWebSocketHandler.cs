using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ServerService
{
    /// <summary>
    /// Hands a manager web socket (/ws/manager) to the service, which runs it as a manager connection until it closes.
    /// </summary>
    public class ManagerWebSocketHandler
    {
        public Task OnConnectedAsync(HttpContext httpContext, WebSocket webSocket, CancellationToken cancellationToken = default)
        {
            return Service.Current.AddManagerWebSocketConnection(httpContext, webSocket, cancellationToken);
        }
    }
}
