/*
 * Holds a type discriminator with one property each for event, command and control messages. All
 * of them are set only at initialization.
 */
using Gizmo.Web.Api.Messaging;

namespace Gizmo.Server.Models
{
    public sealed class MessageDescriptor
    {
        public MessageTypeDiscriminator Type { get; init; }

        public IAPIEventMessage Event { get; init; }

        public IAPICommandMessage Command { get; init; }

        public IAPIControlMessage Control { get; init; }
    }
}
