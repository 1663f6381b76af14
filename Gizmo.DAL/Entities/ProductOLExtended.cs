namespace Gizmo.DAL.Entities
{
    public partial class ProductOLExtended : ProductOL
    {
        /// <summary>
        /// The bundle parent is always a product order line.
        /// </summary>
        public virtual ProductOLProduct BundleLine { get; set; }
        public int? BundleLineId { get; set; }
        /// <summary>
        /// Marks a line that is not billed, such as a bundle part.
        /// </summary>
        public bool IsNonBillable { get; set; }
        /// <summary>
        /// Parent line has a navigation but no id property on this type.
        /// </summary>
        public virtual ProductOL ParentLine { get; set; }
    }
}
