namespace Gizmo.DAL.Entities
{
    public partial class BundleProductUserPrice : EntityBase
    {
        public int BundleProductId { get; set; }
        /// <summary>
        /// Both Price and UserGroupId are nullable, so a row may name no group or no price.
        /// </summary>
        public decimal? Price { get; set; }
        public int? UserGroupId { get; set; }
    }
}
