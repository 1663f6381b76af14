namespace Gizmo.DAL.Entities
{
    public partial class AppStat : EntityBase
    {
        public int AppExeId { get; set; }
        public int AppId { get; set; }
        public int HostId { get; set; }
        /// <summary>
        /// Span and TotalSpan are nullable decimals, so a row may carry neither.
        /// </summary>
        public decimal? Span { get; set; }
        public DateTime StartTime { get; set; }
        public int TotalExecutions { get; set; }
        public decimal? TotalSpan { get; set; }
        public int UserId { get; set; }
    }
}
