namespace Gizmo.DAL.Entities
{
    public partial class BundleProduct : EntityBase
    {
        public int Count { get; set; }
        public decimal Price { get; set; }
        public virtual Product Product { get; set; }
        /// <summary>
        /// protobuf-net leaves this back-reference out, so only ProductBundleId travels with the
        /// row.
        /// </summary>
        [ProtoBuf.ProtoIgnore]
        public virtual ProductBundle ProductBundle { get; set; }
        public int ProductBundleId { get; set; }
        public int ProductId { get; set; }
        public int ProductStockId { get; set; }
        /// <summary>
        /// Count and Quantity are stored as separate ints.
        /// </summary>
        public int Quantity { get; set; }
        public virtual ICollection<BundleProductUserPrice> UserPrices { get; set; } = new HashSet<BundleProductUserPrice>();
    }
}
