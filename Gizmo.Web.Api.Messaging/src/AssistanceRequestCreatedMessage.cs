using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A member asked for assistance.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class AssistanceRequestCreatedMessage : AssistanceRequestEventMessageBase
    {
        public int AssistanceRequestTypeId { get; set; }
    }
}
