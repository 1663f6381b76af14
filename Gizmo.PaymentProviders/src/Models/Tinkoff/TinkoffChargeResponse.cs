using System.Text.Json.Serialization;
using Gizmo.PaymentProviders.Enums;

namespace Gizmo.PaymentProviders.Models.Tinkoff
{
    /// <summary>
    /// Result of a Charge. ChargeStatus is computed from Status and is not serialized.
    /// </summary>
    public class TinkoffChargeResponse : TinkoffResponseBase
    {
        /// <summary>
        /// Current status of the payment, 
        /// see <see cref="Status"/> for more information
        /// </summary>
        [JsonIgnore]
        public TinkoffPaymentStatus ChargeStatus => TinkoffPaymentStatusConverter.GetStatus(Status);

        /// <summary>
        /// Status of the payment
        /// </summary>
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Amount in kopeks
        /// </summary>
        public int Amount { get; set; }
    }
}
