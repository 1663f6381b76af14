using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A shift was locked.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class ShiftLockedEventMessage : ShiftEventMessageBase
    {
    }
}
