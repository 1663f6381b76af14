namespace Gizmo.DAL.Entities
{
    public partial class BillRatePeriodDay : EntityBase
    {
        /// <summary>
        /// Day keeps its default value, DayOfWeek.Sunday, until it is set.
        /// </summary>
        public BillRatePeriodDay()
        {
        }

        /// <summary>
        /// Creates a period for the given day with no times yet.
        /// </summary>
        public BillRatePeriodDay(DayOfWeek day)
        {
            Day = day;
        }

        /// <summary>
        /// BilledMinutes and Cost are stored per day beside the StartTime and EndTime window.
        /// </summary>
        public int BillRateId { get; set; }
        public int BilledMinutes { get; set; }
        public decimal Cost { get; set; }
        public DayOfWeek Day { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime StartTime { get; set; }
        public virtual ICollection<BillRatePeriodDayTime> Times { get; set; } = new HashSet<BillRatePeriodDayTime>();
    }
}
