using Gizmo.Web.Api.Messaging;

namespace Gizmo.Server.Web.Hubs.Clients
{
    /// <summary>
    /// Methods the event hub calls on its connected clients.
    /// </summary>
    public interface IEventsClient
    {
        Task EventAsync(IAPIEventMessage eventMessage);
    }
}
