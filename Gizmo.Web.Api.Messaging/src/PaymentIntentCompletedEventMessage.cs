using MessagePack;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A payment intent was paid.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class PaymentIntentCompletedEventMessage : PaymentIntentEventMessageBase
    {
    }
}
