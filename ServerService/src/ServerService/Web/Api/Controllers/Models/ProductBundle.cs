namespace ServerService.Web.Api.Controllers.Models
{
    /// <summary>
    /// This adds the bundle's own stock option type to ProductBase.
    /// </summary>
    public class ProductBundle : ProductBase
    {
        public global::SharedLib.BundleStockOptionType BundleStockOptions { get; set; }
    }
}
