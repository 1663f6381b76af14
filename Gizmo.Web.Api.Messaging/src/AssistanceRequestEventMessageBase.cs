namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Events about a member's assistance request at a host.
    /// </summary>
    [EventGroup(2)]
    public abstract class AssistanceRequestEventMessageBase : IAPIEventMessage
    {
        public int AssistanceRequestId { get; set; }

        public int HostId { get; set; }

        /// <summary>
        /// The member who asked; null for a request made without a logged-in member.
        /// </summary>
        public int? UserId { get; set; }

        public DateTime Time { get; set; }
    }
}
