namespace Gizmo.Companion.Messaging
{
    /// <summary>
    /// Carries the correlation id every companion message has.
    /// </summary>
    public abstract class CompanionCommandMessageBase : ICompanionCommandMessage
    {
        public Guid CorrelationId { get; set; }
    }
}
