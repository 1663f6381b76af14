/*
 * Reports clients currently connected to the companion SignalR hub through version 2.0 of the API.
 * The single GET action asks the hub context for its connection store through an extension from
 * HubExtensions. It then walks each stored connection and builds a CompanionConnectionInfo from
 * the connection's HTTP connection feature and a CompanionId request header. The info types at the
 * bottom hold these values as init-only properties, with an abstract base for address and port
 * data.
 */
using Gizmo.Server.Web.Api;
using Gizmo.Server.Web.Api.Controllers;
using Gizmo.Server.Web.Hubs;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using static Gizmo.Server.Web.Hubs.HubExtensions;

namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class CompanionController : SecuredApiControllerBase
    {
        private readonly IHubContext<CompanionHub> _hubContext;
        public CompanionController(IHubContext<CompanionHub> hubContext)
        {
            _hubContext = hubContext;
        }

        [Route("connections")]
        [HttpGet]
        public IEnumerable<CompanionConnectionInfo> Connections()
        {
            return GetCompanionConnections(_hubContext);
        }


        /// <summary>
        /// Written as an iterator, so nothing is read from the store until the result is
        /// enumerated, which happens when the response is serialized.
        /// </summary>
        private IEnumerable<CompanionConnectionInfo> GetCompanionConnections<T>(IHubContext<T> hubContext)
    where T : Hub
        {
            var connectionStore = hubContext.ConnectionStoreGet();
            // A missing connection store ends the iteration at once, so the endpoint returns an
            // empty list.
            if (connectionStore != null)
            {
                foreach (var connection in connectionStore.ConnectionsGet())
                {
                    // A connection without an HTTP feature still appears in the output, but as a
                    // blank entry with null ids and addresses, ports of zero and an empty
                    // CompanionId.
                    if (connection.HttpConnectionFeature == null)
                    {
                        yield return new CompanionConnectionInfo();
                        continue;
                    }

                    string? companionId = null;
                    if (connection.HttpConnectionFeature != null && connection.Headers != null)
                    {
                        // Only the first value of the CompanionId header is kept; a header present
                        // with no values, or absent, leaves companionId null.
                        if (connection.Headers?.TryGetValue("CompanionId", out var cId) ?? false)
                        {
                            companionId = cId.Count > 0 ? cId[0] : null;
                        }
                    }

                    // Passing companionId here overrides the property's empty-string default, so a
                    // connection without the header reports null rather than an empty string.
                    yield return new CompanionConnectionInfo()
                    {
                        CompanionId = companionId,
                        ConnectionId = connection.HttpConnectionFeature?.ConnectionId,
                        RemoteIpAddress = connection.HttpConnectionFeature?.RemoteIpAddress?.ToString(),
                        RemotePort = connection.HttpConnectionFeature?.RemotePort ?? 0,
                        LocalIpAddress = connection.HttpConnectionFeature?.LocalIpAddress?.ToString(),
                        LocalPort = connection.HttpConnectionFeature?.LocalPort ?? 0
                    };
                }
            }
        }
    }

    /// <summary>
    /// Shared base for connection snapshots; the properties are init-only, so values are fixed once
    /// an object initializer has run.
    /// </summary>
    public abstract class HTTPConnectionInfo
    {
        public string ConnectionId { get; init; }
        public string RemoteIpAddress { get; init; }
        public string LocalIpAddress { get; init; }
        public int RemotePort { get; init; }
        public int LocalPort { get; init; }
    }

    public class CompanionConnectionInfo : HTTPConnectionInfo
    {
        /// <summary>
        /// The empty-string default applies only when an initializer does not set CompanionId, as
        /// with the blank entries above.
        /// </summary>
        public string CompanionId { get; init; } = string.Empty;
    }

    public class HDMIDeviceConnectionInfo : HTTPConnectionInfo
    {
        /// <summary>
        /// DeviceId likewise defaults to an empty string when it is not set.
        /// </summary>
        public string DeviceId { get; init; } = string.Empty;
    }
}
