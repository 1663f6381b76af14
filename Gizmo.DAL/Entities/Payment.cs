namespace Gizmo.DAL.Entities
{
    public partial class Payment : EntityBase
    {
        /// <summary>
        /// The charged Amount and the AmountReceived are kept separately.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal AmountReceived { get; set; }
        public virtual DepositTransaction DepositTransaction { get; set; }
        /// <summary>
        /// Voiding is a flag; the row stays in place.
        /// </summary>
        public bool IsVoided { get; set; }
        /// <summary>
        /// The kind is free text, not an enum.
        /// </summary>
        public string PaymentKind { get; set; }
        public virtual PaymentMethod PaymentMethod { get; set; }
        public int PaymentMethodId { get; set; }
        public virtual PointTransaction PointTransaction { get; set; }
        public global::SharedLib.RefundStatus RefundStatus { get; set; }
        /// <summary>
        /// RefundedAmount is tracked alongside RefundStatus on the payment itself.
        /// </summary>
        public decimal RefundedAmount { get; set; }
        /// <summary>
        /// Register and shift may be null, but a user is always required.
        /// </summary>
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public int UserId { get; set; }
    }
}
