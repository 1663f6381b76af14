namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// An event message; the [Union] attributes on the types that implement it list the events and
    /// their event ids.
    /// </summary>
    public interface IEventMessage
    {
    }
}
