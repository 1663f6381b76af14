namespace Gizmo.DAL.Entities
{
    public partial class FiscalReceipt : EntityBase
    {
        public int? CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// Nullable, so a receipt may have no document number.
        /// </summary>
        public int? DocumentNumber { get; set; }
        public bool IgnoreCreatedUpdate { get; set; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        public string Signature { get; set; }
        public int? TaxSystem { get; set; }
        /// <summary>
        /// Type is a raw int, and TaxSystem is a nullable int.
        /// </summary>
        public int Type { get; set; }
    }
}
