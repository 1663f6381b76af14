namespace ServerService.Reporting
{
    /// <summary>
    /// One stock row per product. Every quantity is decimal, so fractional amounts stay exact.
    /// </summary>
    public class ProductStockDTO
    {
        public string ProductName { get; set; }
        public decimal Initial { get; set; }
        public decimal Added { get; set; }
        public decimal Removed { get; set; }
        public decimal Returned { get; set; }
        public decimal Sold { get; set; }
        public decimal Set { get; set; }
        public decimal Final { get; set; }
        public decimal Diff { get; set; }
        public int Id { get; set; }
    }
}
