namespace Gizmo.DAL.Entities
{
    public partial class VoidInvoice : EntityBase
    {
        public virtual UserOperator CreatedBy { get; set; }
        /// <summary>
        /// CreatedById and CreatedTime are nullable, while InvoiceId is required.
        /// </summary>
        public int? CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public virtual Invoice Invoice { get; set; }
        public int InvoiceId { get; set; }
        public virtual Register Register { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
    }
}
