namespace Gizmo.DAL.Entities
{
    public partial class AppGroup : EntityBase
    {
        public virtual ICollection<AppGroupApp> Apps { get; set; } = new HashSet<AppGroupApp>();
        public Guid Guid { get; set; }
        public virtual ICollection<HostGroup> HostGroups { get; set; } = new HashSet<HostGroup>();
        /// <summary>
        /// The image is held inline as bytes, while App uses a separate AppImage entity.
        /// </summary>
        public byte[] Image { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// These are the ProductTime offers linked to this group.
        /// </summary>
        public virtual ICollection<ProductTime> TimeOffers { get; set; } = new HashSet<ProductTime>();
        public virtual ICollection<UserGroup> UserGroups { get; set; } = new HashSet<UserGroup>();
    }
}
