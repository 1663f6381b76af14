using System;

namespace ServerService.Reporting
{
    public class StockTransactionDTO
    {
        public DateTime? CreatedTime { get; set; }
        public decimal OnHand { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityBeforeTransaction { get; set; }
        /// <summary>
        /// Type is a raw int here, while ProductsLogReportRowDTO uses StockTransactionType.
        /// </summary>
        public int Type { get; set; }
        public decimal Before { get; set; }
        public decimal After { get; set; }
    }
}
