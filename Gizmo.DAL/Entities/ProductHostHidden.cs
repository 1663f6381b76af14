namespace Gizmo.DAL.Entities
{
    public partial class ProductHostHidden : EntityBase
    {
        public int HostGroupId { get; set; }
        /// <summary>
        /// Both the row and its flag exist, so a row may be present with IsHidden false.
        /// </summary>
        public bool IsHidden { get; set; }
        public int ProductId { get; set; }
    }
}
