namespace Gizmo.DAL.Entities
{
    public partial class Usage : EntityBase
    {
        /// <summary>
        /// This is the base of UsageUserSession and, through it, of UsageRate, UsageTime and
        /// UsageTimeFixed.
        /// </summary>
        public DateTime CreatedTime { get; set; }
        public int? InvoiceLineId { get; set; }
        public double Seconds { get; set; }
        public virtual UsageSession UsageSession { get; set; }
        /// <summary>
        /// UsageSessionId and UserSessionId are both nullable.
        /// </summary>
        public int? UsageSessionId { get; set; }
        public int? UserId { get; set; }
        public virtual UserSession UserSession { get; set; }
        public int? UserSessionId { get; set; }
    }
}
