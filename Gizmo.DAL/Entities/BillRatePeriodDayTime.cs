namespace Gizmo.DAL.Entities
{
    public partial class BillRatePeriodDayTime : EntityBase
    {
        public virtual BillRatePeriodDay Day { get; set; }
        /// <summary>
        /// StartSecond and EndSecond are plain ints. The owning day is reached through PeriodDayId.
        /// </summary>
        public int EndSecond { get; set; }
        public int PeriodDayId { get; set; }
        public int StartSecond { get; set; }
    }
}
