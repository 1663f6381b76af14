namespace Gizmo.DAL.Entities
{
    public partial class RegisterTransaction : EntityBase
    {
        public decimal Amount { get; set; }
        public virtual UserOperator CreatedBy { get; set; }
        public int CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public string Note { get; set; }
        public virtual Register Register { get; set; }
        public int RegisterId { get; set; }
        /// <summary>
        /// Held as an int alongside the typed Type field. Nothing here keeps the two in step.
        /// </summary>
        public int RegisterTransactionType { get; set; }
        /// <summary>
        /// Shift may be null, but the register is required.
        /// </summary>
        public int? ShiftId { get; set; }
        public global::SharedLib.RegisterTransactionType Type { get; set; }
    }
}
