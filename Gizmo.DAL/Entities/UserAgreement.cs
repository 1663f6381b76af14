namespace Gizmo.DAL.Entities
{
    public partial class UserAgreement : EntityBase
    {
        /// <summary>
        /// Agreement holds the text, while Name and DisplayOrder describe the agreement itself.
        /// </summary>
        public string Agreement { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsEnabled { get; set; }
        public string Name { get; set; }
        public global::Gizmo.Web.Api.Models.UserAgreementOptions Options { get; set; }
        public virtual ICollection<UserAgreementState> UserAgreementStates { get; set; } = new HashSet<UserAgreementState>();
        /// <summary>
        /// UserGroups is a many-to-many link, and it starts as an empty set.
        /// </summary>
        public virtual ICollection<UserGroup> UserGroups { get; set; } = new HashSet<UserGroup>();
    }
}
