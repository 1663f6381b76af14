namespace Gizmo.DAL.Entities
{
    public partial class CreditEntity : EntityBase
    {
        public DateTime? CreatedTime { get; set; }
        public int? CreatedUserId { get; set; }
        public decimal Credit { get; set; }
        public int? MaximumOverdraft { get; set; }
        public int? MinimumOverdraft { get; set; }
        public DateTime? UpdatedTime { get; set; }
        public int? UpdatedUserId { get; set; }
        public int UserId { get; set; }
    }
}
