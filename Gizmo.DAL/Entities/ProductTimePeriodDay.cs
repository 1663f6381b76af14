namespace Gizmo.DAL.Entities
{
    public partial class ProductTimePeriodDay : EntityBase
    {
        public DayOfWeek Day { get; set; }
        public int ProductTimePeriodId { get; set; }
        /// <summary>
        /// Starts as an empty set on construction.
        /// </summary>
        public virtual ICollection<ProductTimePeriodDayTime> Times { get; set; } = new HashSet<ProductTimePeriodDayTime>();
    }
}
