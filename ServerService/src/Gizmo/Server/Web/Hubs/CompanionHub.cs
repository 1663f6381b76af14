/*
 * Accepts companion clients over SignalR and passes their lifecycle and replies to
 * CompanionHubRequestHandler. Registered connections become targets for the handler's requests,
 * replies arriving through CommandMessage complete them, and a disconnect lets the handler cancel
 * whatever is still pending.
 */
using System;
using System.Threading.Tasks;
using Gizmo.Companion.Messaging;
using Microsoft.AspNetCore.SignalR;

namespace Gizmo.Server.Web.Hubs
{
    public class CompanionHub : Hub
    {
        private readonly CompanionHubRequestHandler _requestHandler;

        public CompanionHub(CompanionHubRequestHandler requestHandler)
        {
            _requestHandler = requestHandler;
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            _requestHandler.OnDisconnectedAsync(Context, exception);

            return base.OnDisconnectedAsync(exception);
        }

        public override Task OnConnectedAsync()
        {
            var httpContext = Context.GetHttpContext();

            // A missing CompanionId header, or a value like "abc" that is not a GUID, aborts the
            // connection before it is ever registered with the handler.
            var validHeader = httpContext.Request.Headers.TryGetValue("CompanionId", out var id) && Guid.TryParse(id, out _);
           
            if (!validHeader)
            {
                Context.Abort();
                return Task.CompletedTask;
            }

            _requestHandler.OnConnectedAsync(Context);

            return base.OnConnectedAsync();
        }

        public Task CommandMessage(ICompanionCommandMessage commandMessage)
        {
            return _requestHandler.RequestCallback(Context, commandMessage);
        }
    }
}
