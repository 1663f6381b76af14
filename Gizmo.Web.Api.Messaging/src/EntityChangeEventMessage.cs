using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// An entity was added, modified or removed; EntityType is the entity class name.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class EntityChangeEventMessage : EntityEventMessageBase
    {
        public int EntityId { get; set; }

        public string EntityType { get; set; }

        public EntityEventType EventType { get; set; }
    }
}
