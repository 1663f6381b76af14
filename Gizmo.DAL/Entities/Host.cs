namespace Gizmo.DAL.Entities
{
    [ProtoBuf.ProtoInclude(100, typeof(HostComputer))]
    [ProtoBuf.ProtoInclude(101, typeof(HostEndpoint))]
    [ProtoBuf.ProtoInclude(102, typeof(HostPrinter))]
    public partial class Host : EntityBase, IDeletable
    {
        /// <summary>
        /// Both the session id and its start time are nullable, so a host may show no active
        /// session.
        /// </summary>
        public int? ActiveSessionId { get; set; }
        public DateTime? ActiveSessionStartTime { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public virtual ICollection<DeviceHost> Devices { get; set; } = new HashSet<DeviceHost>();
        public int EventSource { get; set; }
        public Guid Guid { get; set; }
        public virtual HostGroup HostGroup { get; set; }
        public int? HostGroupId { get; set; }
        /// <summary>
        /// Not mapped: HostId only reads and writes Id, so setting either one changes both.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int HostId { get => Id; set => Id = value; }
        public int? IconId { get; set; }
        /// <summary>
        /// Through IDeletable, hosts are flagged deleted instead of being removed.
        /// </summary>
        public bool IsDeleted { get; set; }
        public DateTime LastLoggedinTime { get; set; }
        /// <summary>
        /// MaximumSessions is stored per host, and HostEndpoint adds its own MaximumUsers.
        /// </summary>
        public int MaximumSessions { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
        public string OneTimeToken { get; set; }
        /// <summary>
        /// PreferedUserId and ReservationId are required ints with no navigation, so a new Host
        /// holds 0 in them.
        /// </summary>
        public int PreferedUserId { get; set; }
        public int ReservationId { get; set; }
        public DateTime ReservedEndDateTime { get; set; }
        public global::SharedLib.SessionType SessionType { get; set; }
        public global::SharedLib.HostState State { get; set; }
        public global::SharedLib.HostConnectionStatus Status { get; set; }
        public string Token { get; set; }
        public DateTime Uptime { get; set; }
        public virtual ICollection<UserSession> UserSessions { get; set; } = new HashSet<UserSession>();
    }
}
