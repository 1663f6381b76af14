namespace Gizmo.DAL.Entities
{
    public partial class BillProfile : EntityBase
    {
        public virtual ICollection<BillRate> BillRates { get; set; } = new HashSet<BillRate>();
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// ModifiedTime is nullable, unlike CreatedTime.
        /// </summary>
        public DateTime? ModifiedTime { get; set; }
        public string Name { get; set; }
    }
}
