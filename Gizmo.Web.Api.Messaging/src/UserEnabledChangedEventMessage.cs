using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A member account was disabled or enabled again.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class UserEnabledChangedEventMessage : UserEventMessageBase
    {
        public bool Disabled { get; set; }

        /// <summary>
        /// When a disabled account is enabled again; null when it stays disabled.
        /// </summary>
        public DateTime? EnableDate { get; set; }

        public DateTime? DisabledDate { get; set; }
    }
}
