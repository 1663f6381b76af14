namespace Gizmo.DAL.Entities
{
    public partial class CreditEntity : EntityBase
    {
        public decimal Credit { get; set; }
        public int? MaximumOverdraft { get; set; }
        public int? MinimumOverdraft { get; set; }
        public int UserId { get; set; }
    }
}
