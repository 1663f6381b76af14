namespace Gizmo.DAL.Entities
{
    [ProtoBuf.ProtoInclude(100, typeof(Product))]
    [ProtoBuf.ProtoInclude(101, typeof(ProductTime))]
    [ProtoBuf.ProtoInclude(102, typeof(ProductBundle))]
    public partial class ProductBase : EntityBase, IDeletable
    {
        /// <summary>
        /// The ProtoInclude tags on this class, 100 to 102, are written into serialized data. They
        /// must stay unique and unchanged, or stored Product, ProductTime and ProductBundle data
        /// will not read back as the right subtype.
        /// </summary>
        public string Barcode { get; set; }
        public string Brand { get; set; }
        /// <summary>
        /// Cost may be null, while Price is always set.
        /// </summary>
        public decimal? Cost { get; set; }
        public int CreatedById { get; set; }
        public DateTime CreatedTime { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// All collections start as empty sets on construction, so new instances never expose null.
        /// </summary>
        public virtual ICollection<ProductUserGroupDisallowed> DisallowedUserGroups { get; set; } = new HashSet<ProductUserGroupDisallowed>();
        public int DisplayOrder { get; set; }
        public Guid Guid { get; set; }
        public virtual ICollection<ProductHostHidden> HiddenHostGroups { get; set; } = new HashSet<ProductHostHidden>();
        public virtual ICollection<ProductImage> Images { get; set; } = new HashSet<ProductImage>();
        /// <summary>
        /// Deletion is a flag.
        /// </summary>
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Quantity bounds are decimals. Nothing here enforces that MinQuantity is not above
        /// MaxQuantity.
        /// </summary>
        public decimal MaxQuantity { get; set; }
        public decimal MinQuantity { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        public string Name { get; set; }
        public int Order { get; set; }
        public global::SharedLib.OrderOptionType OrderOptions { get; set; }
        /// <summary>
        /// Optional sale period. It uses ProductPeriod, whose dates are required.
        /// </summary>
        public virtual ProductPeriod Period { get; set; }
        /// <summary>
        /// Points and PointsPrice may be null, meaning no value is set.
        /// </summary>
        public int? Points { get; set; }
        public int? PointsPrice { get; set; }
        public decimal Price { get; set; }
        public int ProductGroupId { get; set; }
        public string ProductNumber { get; set; }
        public global::SharedLib.PurchaseOptionType PurchaseOptions { get; set; }
        public int QuantityAlertCount { get; set; }
        public int SoldQuantity { get; set; }
        /// <summary>
        /// Stock is stored as a string, not a number.
        /// </summary>
        public string Stock { get; set; }
        public int StockAlert { get; set; }
        public global::SharedLib.StockOptionType StockOptions { get; set; }
        /// <summary>
        /// Self-reference: a product may draw stock from another product. StockProductAmount gives
        /// how much of it one unit uses.
        /// </summary>
        public virtual ProductBase StockProduct { get; set; }
        public decimal StockProductAmount { get; set; }
        /// <summary>
        /// Null when the product keeps its own stock.
        /// </summary>
        public int? StockProductId { get; set; }
        public virtual ICollection<StockTransaction> StockTransactions { get; set; } = new HashSet<StockTransaction>();
        public virtual ICollection<ProductTax> Taxes { get; set; } = new HashSet<ProductTax>();
        public virtual ICollection<ProductUserPrice> UserGroupPrices { get; set; } = new HashSet<ProductUserPrice>();
    }
}
