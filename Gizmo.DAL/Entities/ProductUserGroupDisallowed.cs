namespace Gizmo.DAL.Entities
{
    public partial class ProductUserGroupDisallowed : EntityBase
    {
        public bool IsDisallowed { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// The group may be null.
        /// </summary>
        public int? UserGroupId { get; set; }
    }
}
