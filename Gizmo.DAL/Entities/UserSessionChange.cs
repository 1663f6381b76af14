namespace Gizmo.DAL.Entities
{
    public partial class UserSessionChange : EntityBase
    {
        public virtual UserOperator CreatedBy { get; set; }
        /// <summary>
        /// CreatedById is nullable here, unlike the non-null UserId and HostId.
        /// </summary>
        public int? CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public virtual Host Host { get; set; }
        public int HostId { get; set; }
        public bool IgnoreCreatedUpdate { get; set; }
        public int Slot { get; set; }
        public double Span { get; set; }
        public global::SharedLib.SessionState State { get; set; }
        public virtual User User { get; set; }
        public int UserId { get; set; }
        public virtual UserSession UserSession { get; set; }
        public int UserSessionId { get; set; }
    }
}
