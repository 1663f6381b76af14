using System;
using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Financial
{
    /// <summary>
    /// InvoiceId is set separately from Invoice, which may be null. SoldProducts, Payments and
    /// Refunds are null until assigned.
    /// </summary>
    public class InvoiceReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int InvoiceId { get; set; }
        public InvoiceDTO Invoice { get; set; }
        public List<SoldProductDTO> SoldProducts { get; set; }
        public List<InvoicePaymentDTO> Payments { get; set; }
        public List<RefundDTO> Refunds { get; set; }
        public string Content { get; set; }
        public string GamingMachineLabel { get; set; }
        public string InvoicePrimaryCurrencyName { get; set; }
        public string InvoiceHash { get; set; }
        public string CustomerFirstName { get; set; }
        public string CustomerLastName { get; set; }
        /// <summary>
        /// InvoiceTotalAmount and InvoiceDate are stored here, not read from Invoice.
        /// </summary>
        public decimal InvoiceTotalAmount { get; set; }
        public DateTime InvoiceDate { get; set; }
    }
}
