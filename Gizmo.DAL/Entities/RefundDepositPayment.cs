namespace Gizmo.DAL.Entities
{
    public partial class RefundDepositPayment : CreatedByOperatorBase
    {
        public decimal Amount { get; set; }
        public int? DepositPaymentId { get; set; }
        public virtual DepositTransaction DepositTransaction { get; set; }
        public int DepositTransactionId { get; set; }
        /// <summary>
        /// Required, so a row always carries a receipt id. Status is kept as free text.
        /// </summary>
        public int FiscalReceiptId { get; set; }
        public string FiscalReceiptStatus { get; set; }
        public int PaymentId { get; set; }
        public int RefundMethodId { get; set; }
        /// <summary>
        /// Register and shift may be null.
        /// </summary>
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        /// <summary>
        /// Tax is stored beside the refunded Amount.
        /// </summary>
        public decimal Tax { get; set; }
    }
}
