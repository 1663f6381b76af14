namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A command sent to a hub peer, or the peer's reply to it.
    /// </summary>
    public interface ICommandMessage : ICorrelationMessage
    {
    }
}
