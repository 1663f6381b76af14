namespace Gizmo.DAL.Entities
{
    public partial class ProductTimeHostDisallowed : EntityBase
    {
        public int HostGroupId { get; set; }
        /// <summary>
        /// Both the row and its flag exist, so a row may be present with IsDisallowed false.
        /// </summary>
        public bool IsDisallowed { get; set; }
        public int ProductTimeId { get; set; }
    }
}
