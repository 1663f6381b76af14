namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A message that a reply is matched to by its CorrelationId.
    /// </summary>
    public interface ICorrelationMessage
    {
        Guid CorrelationId { get; set; }
    }
}
