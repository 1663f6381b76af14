namespace Gizmo.DAL.Entities
{
    public partial class ProductTimePeriodDayTime : EntityBase
    {
        public int EndSecond { get; set; }
        public int PeriodDayId { get; set; }
        public int StartSecond { get; set; }
    }
}
