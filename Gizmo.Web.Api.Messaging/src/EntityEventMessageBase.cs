namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Events about changes of stored entities.
    /// </summary>
    [EventGroup(1)]
    public abstract class EntityEventMessageBase : IAPIEventMessage
    {
    }
}
