/*
 * Lets callers authenticated by Basic or Bearer join and leave named SignalR groups, so that
 * messages sent to a group through the typed IEventsClient reach only its members. The group name
 * is used exactly as the client sends it, and each change is logged.
 */
using System.Threading.Tasks;
using Gizmo.Server.Web.Hubs.Clients;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Gizmo.Server.Web.Hubs
{
    [Authorize(AuthenticationSchemes = DEFAULT_AUTHENTICATION_SCHEME)]
    public sealed class EventHub : Hub<IEventsClient>
    {
        /// <summary>
        /// One comma-separated string naming both schemes, so either one can authenticate a caller.
        /// </summary>
        private const string DEFAULT_AUTHENTICATION_SCHEME = "Basic,Bearer";

        private readonly ILogger<EventHub> _logger;

        public EventHub(ILogger<EventHub> logger)
        {
            _logger = logger;
        }

        [HubMethodName("Join")]
        public async Task JoinAsync(string groupFilter)
        {
            _logger.LogInformation("Connection {connectionId} have joined group {groupName}",
                Context.ConnectionId, groupFilter);

            await Groups.AddToGroupAsync(Context.ConnectionId, groupFilter);
        }

        [HubMethodName("Leave")]
        public async Task LeaveAsync(string groupFilter)
        {
            _logger.LogInformation("Connection {connectionId} have left group {groupName}",
                Context.ConnectionId, groupFilter);

            await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupFilter);
        }
    }
}
