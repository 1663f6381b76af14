using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// An operator ended a shift.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class ShiftEndedEventMessage : ShiftEventMessageBase
    {
    }
}
