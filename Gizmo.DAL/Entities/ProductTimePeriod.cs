namespace Gizmo.DAL.Entities
{
    public partial class ProductTimePeriod : EntityBase
    {
        public virtual ICollection<ProductTimePeriodDay> Days { get; set; } = new HashSet<ProductTimePeriodDay>();
        /// <summary>
        /// Both dates may be null, leaving the period open-ended.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public global::SharedLib.PeriodOptionType Options { get; set; }
        public DateTime? StartDate { get; set; }
    }
}
