namespace Gizmo.DAL.Entities
{
    public partial class VoidDepositPayment : EntityBase
    {
        public int DepositPaymentId { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
    }
}
