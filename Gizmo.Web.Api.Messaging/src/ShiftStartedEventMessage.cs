using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// An operator started a shift.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class ShiftStartedEventMessage : ShiftEventMessageBase
    {
    }
}
