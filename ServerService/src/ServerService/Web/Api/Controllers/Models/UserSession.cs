namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// The span fields use different types. PauseSpan and PendSpan are int, PauseSpanTotal and
    /// BilledSpan are double, and PendSpanTotal is decimal.
    /// </summary>
    public class UserSession
    {
        public double BilledSpan { get; set; }

        public int? CreatedById { get; set; }

        public DateTime? CreatedTime { get; set; }

        public DateTime? EndTime { get; set; }

        public int HostId { get; set; }

        public int Id { get; set; }

        public int PauseSpan { get; set; }

        public double PauseSpanTotal { get; set; }

        public int PendSpan { get; set; }

        public decimal PendSpanTotal { get; set; }

        public DateTime? PendTime { get; set; }

        public int Slot { get; set; }

        public double Span { get; set; }

        public global::SharedLib.SessionState State { get; set; }

        public int UserId { get; set; }
    }
}
