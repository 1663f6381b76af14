namespace Gizmo.DAL.Entities
{
    public partial class ProductBundle : ProductBase
    {
        /// <summary>
        /// Bundle stock behaviour has its own option set, apart from StockOptions on the base.
        /// </summary>
        public global::SharedLib.BundleStockOptionType BundleStockOptions { get; set; }
        /// <summary>
        /// Starts as an empty set on construction.
        /// </summary>
        public virtual ICollection<BundleProduct> BundledProducts { get; set; } = new HashSet<BundleProduct>();
    }
}
