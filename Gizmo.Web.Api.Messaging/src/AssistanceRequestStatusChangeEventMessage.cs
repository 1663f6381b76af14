using MessagePack;
using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// An assistance request was accepted, rejected or completed.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class AssistanceRequestStatusChangeEventMessage : AssistanceRequestEventMessageBase
    {
        public AssistanceRequestStatus Status { get; set; }
    }
}
