namespace Gizmo.DAL.Entities
{
    public partial class VoidDepositPayment : EntityBase
    {
        /// <summary>
        /// RegisterId and ShiftId are nullable, so a void can be recorded outside a shift.
        /// </summary>
        public DateTime CreatedTime { get; set; }
        public int DepositPaymentId { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
    }
}
