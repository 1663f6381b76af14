namespace ServerService.Reporting
{
    public class SoldProductDTO
    {
        public string ProductName { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal Tax { get; set; }
        public decimal Value { get; set; }
        public decimal PointsValue { get; set; }
        public decimal PointsAward { get; set; }
        /// <summary>
        /// Amounts, costs and tax are decimal, so money sums avoid binary floating-point rounding.
        /// </summary>
        public bool IsInBundle { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountPerProduct { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// IsRefunded and IsInBundle are set per row, independent of the amounts.
        /// </summary>
        public bool IsRefunded { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalCost { get; set; }
        public int Id { get; set; }
        public decimal TaxRate { get; set; }
    }
}
