namespace Gizmo.DAL.Entities
{
    public partial class HostGroup : EntityBase
    {
        /// <summary>
        /// Nullable, so a host group may use no app group.
        /// </summary>
        public int? AppGroupId { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public int? DefaultGuestGroupId { get; set; }
        /// <summary>
        /// Time offers that hosts of this group may not use.
        /// </summary>
        public virtual ICollection<ProductTimeHostDisallowed> DisallowedTimeOffers { get; set; } = new HashSet<ProductTimeHostDisallowed>();
        /// <summary>
        /// User groups that hosts of this group may not serve.
        /// </summary>
        public virtual ICollection<UserGroupHostDisallowed> DisallowedUserGroups { get; set; } = new HashSet<UserGroupHostDisallowed>();
        public virtual ICollection<Host> Hosts { get; set; } = new HashSet<Host>();
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
        public int Options { get; set; }
        public int? SecurityProfileId { get; set; }
        public string SkinName { get; set; }
        /// <summary>
        /// Bill profiles chosen per user group for this host group.
        /// </summary>
        public virtual ICollection<HostGroupBillProfile> UserBillProfiles { get; set; } = new HashSet<HostGroupBillProfile>();
        /// <summary>
        /// A single waiting line per group, while its entries live in WaitingLineEntries.
        /// </summary>
        public virtual HostGroupWaitingLine WaitingLine { get; set; }
        public virtual ICollection<HostGroupWaitingLineEntry> WaitingLineEntries { get; set; } = new HashSet<HostGroupWaitingLineEntry>();
    }
}
