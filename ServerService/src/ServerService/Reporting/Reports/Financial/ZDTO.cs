using System;

namespace ServerService.Reporting.Reports.Financial
{
    public class ZDTO
    {
        /// <summary>
        /// InvoiceCount is stored, not derived from FirstInvoiceId and LastInvoiceId; TotalTax and
        /// TotalValue are decimals.
        /// </summary>
        public int ZId { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime CloseTime { get; set; }
        public int FirstInvoiceId { get; set; }
        public int LastInvoiceId { get; set; }
        public int InvoiceCount { get; set; }
        public decimal TotalTax { get; set; }
        public decimal TotalValue { get; set; }
        public int ItemCount { get; set; }
    }
}
