namespace Gizmo.DAL.Entities
{
    public partial class UserSession : EntityBase, IDeletable
    {
        /// <summary>
        /// The procedure sp_user_session_refresh_all rewrites PendSpan and GraceSpan for stored
        /// rows.
        /// </summary>
        public DateTime BeginProcessingDateTime { get; set; }
        public double BilledSpan { get; set; }
        public decimal? Charge { get; set; }
        public int ComputerId { get; set; }
        public int? CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public int Credit { get; set; }
        public DateTime DateStarted { get; set; }
        public decimal EndBalance { get; set; }
        public DateTime? EndProcessingDateTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string EndpointName { get; set; }
        public int EventCounter { get; set; }
        public int FreeDuration { get; set; }
        /// <summary>
        /// GraceSpan is recomputed by sp_user_session_refresh_all only while State is 33 and
        /// GraceTime is set.
        /// </summary>
        public int GraceSpan { get; set; }
        public double GraceSpanTotal { get; set; }
        public DateTime? GraceTime { get; set; }
        public bool HasUsedFreeTime { get; set; }
        public virtual Host Host { get; set; }
        public int? HostComputerId { get; set; }
        public string HostComputerName { get; set; }
        public int HostId { get; set; }
        public string HostName { get; set; }
        public DateTime HostUpTime { get; set; }
        public bool IgnoreCreatedUpdate { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsFreeUsage { get; set; }
        public bool IsOnFree { get; set; }
        public DateTime LastUserActivity { get; set; }
        public int PauseSpan { get; set; }
        public double PauseSpanTotal { get; set; }
        /// <summary>
        /// PendSpan is recomputed only while State is 5 and PendTime is set. It is whole seconds
        /// since PendTime: PendTime 10:00:00 and NOW() 10:02:30 give 150. Other states keep the
        /// stored value.
        /// </summary>
        public int PendSpan { get; set; }
        public decimal PendSpanTotal { get; set; }
        /// <summary>
        /// PendTime and GraceTime are measured against the database server's NOW(), so they must be
        /// written in that server's time zone, or the spans come out shifted.
        /// </summary>
        public DateTime? PendTime { get; set; }
        public double? PrepaidFixed { get; set; }
        public double? PrepaidProdutTime { get; set; }
        public DateTime ReservationTime { get; set; }
        public string RowVersion { get; set; }
        public global::SharedLib.SessionType SessionType { get; set; }
        public int Slot { get; set; }
        public double Span { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime StartTimeUTC { get; set; }
        /// <summary>
        /// New sessions start Active unless set otherwise.
        /// </summary>
        public global::SharedLib.SessionState State { get; set; } = global::SharedLib.SessionState.Active;
        public int Timeleft { get; set; }
        public virtual ICollection<Usage> Usage { get; set; } = new HashSet<Usage>();
        public int UsageSessionId { get; set; }
        public virtual User User { get; set; }
        public int? UserCreatingId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string UserNotes { get; set; }
        public virtual ICollection<UserSessionChange> UserSessionChanges { get; set; } = new HashSet<UserSessionChange>();
        public virtual UserSessionSummary UserSessionSummary { get; set; }
        public bool WasAGuest { get; set; }
    }
}
