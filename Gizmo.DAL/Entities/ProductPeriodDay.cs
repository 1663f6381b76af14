namespace Gizmo.DAL.Entities
{
    public partial class ProductPeriodDay : EntityBase
    {
        public DayOfWeek Day { get; set; }
        public int ProductPeriodId { get; set; }
        /// <summary>
        /// Starts as an empty set on construction.
        /// </summary>
        public virtual ICollection<ProductPeriodDayTime> Times { get; set; } = new HashSet<ProductPeriodDayTime>();
    }
}
