using System;

namespace ServerService.Reporting.Reports.Financial
{
    public class InvoiceReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int InvoiceId { get; set; }
    }
}
