namespace Gizmo.DAL.Entities
{
    public partial class ShiftCount : EntityBase
    {
        /// <summary>
        /// PaymentMethodId may be one of the fixed seeded ids, -1 cash to -4 points.
        /// </summary>
        public decimal Actual { get; set; }
        public decimal Deposits { get; set; }
        public decimal Difference { get; set; }
        public decimal Expected { get; set; }
        public string Note { get; set; }
        public decimal PayIns { get; set; }
        public decimal PayOuts { get; set; }
        public virtual PaymentMethod PaymentMethod { get; set; }
        public int PaymentMethodId { get; set; }
        public decimal Refunds { get; set; }
        public decimal Sales { get; set; }
        public int ShiftId { get; set; }
        public decimal StartCash { get; set; }
        public decimal Voids { get; set; }
        public decimal Withdrawals { get; set; }
    }
}
