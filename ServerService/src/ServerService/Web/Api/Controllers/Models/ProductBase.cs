namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This is the base for ProductBundle and ProductTime. Price is decimal while PointsPrice and
    /// Points are nullable ints, so a product may lack a points price. StockProductAmount applies
    /// alongside the nullable StockProductId.
    /// </summary>
    public class ProductBase
    {
        public string Barcode { get; set; }

        public decimal? Cost { get; set; }

        public int CreatedById { get; set; }

        public DateTime CreatedTime { get; set; }

        public string Description { get; set; }

        public int DisplayOrder { get; set; }

        public Guid Guid { get; set; }

        public int Id { get; set; }

        public bool IsDeleted { get; set; }

        public int ModifiedById { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string Name { get; set; }

        public global::SharedLib.OrderOptionType OrderOptions { get; set; }

        public int? Points { get; set; }

        public int? PointsPrice { get; set; }

        public decimal Price { get; set; }

        public int ProductGroupId { get; set; }

        public global::SharedLib.PurchaseOptionType PurchaseOptions { get; set; }

        public int StockAlert { get; set; }

        public global::SharedLib.StockOptionType StockOptions { get; set; }

        public decimal StockProductAmount { get; set; }

        public int? StockProductId { get; set; }
    }
}
