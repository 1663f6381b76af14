namespace Gizmo.DAL.Entities
{
    public partial class ProductPeriod : EntityBase
    {
        public virtual ICollection<ProductPeriodDay> Days { get; set; } = new HashSet<ProductPeriodDay>();
        /// <summary>
        /// Dates are required here, unlike the nullable ones on ProductTimePeriod.
        /// </summary>
        public DateTime EndDate { get; set; }
        public global::SharedLib.PeriodOptionType Options { get; set; }
        public DateTime StartDate { get; set; }
    }
}
