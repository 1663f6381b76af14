namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Events about a member account.
    /// </summary>
    [EventGroup(5)]
    public abstract class UserEventMessageBase : IAPIEventMessage
    {
        public int UserId { get; set; }
    }
}
