using MessagePack;
using SharedLib;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// A payment intent was created with its provider.
    /// </summary>
    [MessagePackObject(true)]
    public sealed class PaymentIntentCreatedEventMessage : PaymentIntentEventMessageBase
    {
        public decimal Amount { get; set; }

        public PaymentIntentType PaymentIntentType { get; set; }

        /// <summary>
        /// Id of the payment provider.
        /// </summary>
        public Guid Provider { get; set; }
    }
}
