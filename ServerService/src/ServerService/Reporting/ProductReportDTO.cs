using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Stock and sales report for one product. Each transaction list has a count and a change total
    /// beside it; none of them is computed here.
    /// </summary>
    public class ProductReportDTO
    {
        public int Id { get; set; }
        public string Barcode { get; set; }
        public string ProductNumber { get; set; }
        public string Name { get; set; }
        public string Brand { get; set; }
        public decimal MinQuantity { get; set; }
        public decimal MaxQuantity { get; set; }
        public int QuantityAlertCount { get; set; }
        public int SoldQuantity { get; set; }
        /// <summary>
        /// All the transaction lists and InvoiceLines start null.
        /// </summary>
        public List<StockTransactionDTO> StockTransactions { get; set; }
        public List<StockTransactionDTO> StockSalesTransactions { get; set; }
        public List<StockTransactionDTO> StockRecordsCountTransactions { get; set; }
        public List<StockTransactionDTO> StockReceivingTransactions { get; set; }
        public List<StockTransactionDTO> StockWasteTransactions { get; set; }
        public List<StockTransactionDTO> StockCorrectionTransactions { get; set; }
        public int StockSalesTotalCount { get; set; }
        public int StockRecordsCountTotalCount { get; set; }
        public int StockReceivingTotalCount { get; set; }
        public int StockWasteTotalCount { get; set; }
        public int StockCorrectionTotalCount { get; set; }
        public int StockTotalCount { get; set; }
        public decimal StockRecordsCountTotalChange { get; set; }
        public decimal StockReceivingTotalChange { get; set; }
        public decimal StockWasteTotalChange { get; set; }
        public decimal StockSalesTotalChange { get; set; }
        public decimal StockCorrectionTotalChange { get; set; }
        public decimal StockCurrentCount { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string Product { get; set; }
        public string ReportDates { get; set; }
        public List<InvoiceLineDTO> InvoiceLines { get; set; }
        public string Income { get; set; }
        public string Outcome { get; set; }
        /// <summary>
        /// GraphLabels is a list, while GraphValues is a single decimal.
        /// </summary>
        public List<object> GraphLabels { get; set; }
        public decimal GraphValues { get; set; }
        public ReportChartPeriodType Period { get; set; }
        /// <summary>
        /// Start, increase and decrease amounts are decimals, but StockTransactionsEndAmount is
        /// text.
        /// </summary>
        public decimal StockTransactionsStartAmount { get; set; }
        public decimal StockTransactionsIncreasedAmount { get; set; }
        public decimal StockTransactionsDecreasedAmount { get; set; }
        public string StockTransactionsEndAmount { get; set; }
    }
}
