namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Events about a member's online payment intent.
    /// </summary>
    [EventGroup(3)]
    public abstract class PaymentIntentEventMessageBase : IAPIEventMessage
    {
        public Guid Intent { get; set; }

        public int UserId { get; set; }
    }
}
