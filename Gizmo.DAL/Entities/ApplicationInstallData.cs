namespace Gizmo.DAL.Entities
{
    public partial class ApplicationInstallData : EntityBase
    {
        /// <summary>
        /// ApplicationId has no navigation property, while the host is reachable through Host.
        /// </summary>
        public int ApplicationId { get; set; }
        public virtual Host Host { get; set; }
        public int HostId { get; set; }
        public virtual ICollection<UserSession> Sessions { get; set; } = new HashSet<UserSession>();
    }
}
