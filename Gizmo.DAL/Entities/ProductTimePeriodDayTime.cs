namespace Gizmo.DAL.Entities
{
    public partial class ProductTimePeriodDayTime : EntityBase
    {
        public virtual ProductTimePeriodDay Day { get; set; }
        /// <summary>
        /// Plain int offsets; nothing here enforces a range or that start comes before end.
        /// </summary>
        public int EndSecond { get; set; }
        public int PeriodDayId { get; set; }
        public int StartSecond { get; set; }
    }
}
