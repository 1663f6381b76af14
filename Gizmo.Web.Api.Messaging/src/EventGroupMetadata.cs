namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// One group of the event catalogue; the catalogue is built from the event messages of this
    /// assembly.
    /// </summary>
    public sealed class EventGroupMetadata
    {
        public string GroupName { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public int GroupId { get; set; }

        public List<EventMetadata> Events { get; set; } = new List<EventMetadata>();
    }

    /// <summary>
    /// One event of the catalogue; EventId is its union key on IAPIEventMessage.
    /// </summary>
    public sealed class EventMetadata
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public int EventId { get; set; }
    }
}
