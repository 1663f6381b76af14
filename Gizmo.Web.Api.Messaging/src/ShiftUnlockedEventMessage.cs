using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A shift was unlocked.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class ShiftUnlockedEventMessage : ShiftEventMessageBase
    {
    }
}
