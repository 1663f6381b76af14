using System;

namespace ServerService.Reporting
{
    public class StockTransactionDTO
    {
        public DateTime CreatedTime { get; set; }
        public string OnHand { get; set; }
        public int Quantity { get; set; }
        public string QuantityBeforeTransaction { get; set; }
        public string Type { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
    }
}
