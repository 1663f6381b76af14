/*
 * Reads SignalR's internal connection list through reflection so server code can see which
 * connections a hub holds and the request headers behind them. ConnectionStoreGet walks from a hub
 * context's Clients object to its private lifetime manager and then to the connection store inside
 * DefaultHubLifetimeManager. ConnectionsGet then yields, for each stored connection, its HTTP
 * connection feature and the headers read from a non-public property. Both depend on private
 * member names, so a member that is not found gives null instead of a value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Primitives;

namespace Gizmo.Server.Web.Hubs
{
    public static class HubExtensions
    {
        public static HubConnectionStore ConnectionStoreGet<T>(this IHubContext<T> hubContext)
            where T : Hub
        {
            if (hubContext == null)
                throw new ArgumentNullException(nameof(hubContext));

            var clientsType = hubContext.Clients.GetType();
            var lifetimeFiled = clientsType.GetField("_lifetimeManager", BindingFlags.Instance | BindingFlags.NonPublic);

            if (lifetimeFiled is null)
                return null;

            var clientLifetimeManager = lifetimeFiled.GetValue(hubContext.Clients);
            if (clientLifetimeManager is null)
                return null;

            var defaultHubLifetime = typeof(DefaultHubLifetimeManager<T>);
            var _connectionStore = defaultHubLifetime.GetField("_connections", BindingFlags.Instance | BindingFlags.NonPublic);

            if (_connectionStore is null)
                return null;

            return _connectionStore.GetValue(clientLifetimeManager) as HubConnectionStore;
        }

        public static IEnumerable<HubConnectionContextInfo> ConnectionsGet(this HubConnectionStore connectionsStore)
        {
            // Because this method is an iterator, the null check runs on the first MoveNext rather
            // than when the method is called.
            if (connectionsStore == null)
                throw new ArgumentNullException(nameof(connectionsStore));

            foreach (var connection in connectionsStore)
            {
                var cfeature = connection.Features.Get<IHttpConnectionFeature>();

                // Stays null when the connection has no HTTP feature or the feature's type has no
                // such property.
                IDictionary<string, StringValues> headers = null;
 
                if(cfeature != null)
                {
                    var propertyInfo = cfeature.GetType().GetProperty("HttpRequestHeaders",
                        BindingFlags.Instance | BindingFlags.NonPublic);

                    if (propertyInfo != null)
                    {
                        headers = propertyInfo.GetValue(cfeature) as IDictionary<string, StringValues>;
                    }
                }

                yield return new HubConnectionContextInfo() { HttpConnectionFeature = cfeature, Headers = headers };
            }
        }

        public sealed class HubConnectionContextInfo
        {
            public IDictionary<string, StringValues> Headers { get; init; }

            public IHttpConnectionFeature HttpConnectionFeature { get; init; }
        }
    }
}
