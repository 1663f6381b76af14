namespace Gizmo.DAL.Entities
{
    public partial class PaymentIntent : EntityBase
    {
        public decimal Amount { get; set; }
        public DateTime? CreatedTime { get; set; }
        /// <summary>
        /// Guid identifies the intent itself, and Provider identifies the payment provider.
        /// </summary>
        public Guid Guid { get; set; }
        public int PaymentMethodId { get; set; }
        public Guid Provider { get; set; }
        public global::SharedLib.PaymentIntentState State { get; set; }
        /// <summary>
        /// The external transaction id and time may be absent, and TransactionTime is nullable.
        /// </summary>
        public string TransactionId { get; set; }
        public DateTime? TransactionTime { get; set; }
        /// <summary>
        /// Required here, unlike the nullable user ids on invoice rows.
        /// </summary>
        public int UserId { get; set; }
    }
}
