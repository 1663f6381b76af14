namespace Gizmo.DAL.Entities
{
    public partial class StockTransaction : EntityBase
    {
        public decimal Amount { get; set; }
        public int CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public bool IsVoided { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public decimal OnHand { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// ReasonId has no storage of its own; it reads and writes Type. Setting ReasonId = 3 makes
        /// Type (StockTransactionType)3, and the enum cast does not check that the value is
        /// defined.
        /// </summary>
        public int ReasonId { get => (int)Type; set => Type = (global::SharedLib.StockTransactionType)value; }
        public int? RegisterId { get; set; }
        public int? ShiftId { get; set; }
        /// <summary>
        /// The SourceProduct fields are nullable, so a transaction can exist without a source
        /// product.
        /// </summary>
        public decimal? SourceProductAmount { get; set; }
        public int? SourceProductId { get; set; }
        public decimal? SourceProductOnHand { get; set; }
        public global::SharedLib.StockTransactionType Type { get; set; }
        public int? UserId { get; set; }
    }
}
