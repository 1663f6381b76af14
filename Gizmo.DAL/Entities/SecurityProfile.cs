namespace Gizmo.DAL.Entities
{
    public partial class SecurityProfile : EntityBase
    {
        public int DisabledDrives { get; set; }
        public virtual ICollection<HostGroup> HostGroups { get; set; } = new HashSet<HostGroup>();
        public string Name { get; set; }
        public virtual ICollection<SecurityProfilePolicy> Policies { get; set; } = new HashSet<SecurityProfilePolicy>();
        public virtual ICollection<SecurityProfileRestriction> Restrictions { get; set; } = new HashSet<SecurityProfileRestriction>();
        public virtual ICollection<UserGroup> UserGroups { get; set; } = new HashSet<UserGroup>();
    }
}
