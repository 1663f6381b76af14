// Stand-in for the HDMI time display device's messages: what the server reads from and sends to a device.
using System;

namespace HDMIDevice
{
    public enum DeviceMessageType
    {
        /// <summary>
        /// The device asks for its time.
        /// </summary>
        Read,
        /// <summary>
        /// The server tells the device its time.
        /// </summary>
        State,
        /// <summary>
        /// The device answers a message.
        /// </summary>
        Reply
    }

    public class DeviceMessage
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid? CorrelationId { get; set; }

        public virtual DeviceMessageType Type { get; set; }

        /// <summary>
        /// Minutes left on the device; -1 without limit.
        /// </summary>
        public int? TotalTime { get; set; }
    }

    public class DeviceStateMessage : DeviceMessage
    {
        public override DeviceMessageType Type { get => DeviceMessageType.State; set { } }
    }

    /// <summary>
    /// A message and the unique id of the device it came from.
    /// </summary>
    public class DeviceMessageDescriptor
    {
        public DeviceMessageDescriptor(string deviceId, DeviceMessage message)
        {
            DeviceId = deviceId;
            Message = message;
        }

        public string DeviceId { get; }

        public DeviceMessage Message { get; }
    }
}

namespace HDMIDevice.Messages
{
    public class DeviceReply : DeviceMessage
    {
        public override DeviceMessageType Type { get => DeviceMessageType.Reply; set { } }
    }
}
