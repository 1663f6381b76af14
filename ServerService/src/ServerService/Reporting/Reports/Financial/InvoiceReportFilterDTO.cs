using System;

namespace ServerService.Reporting.Reports.Financial
{
    public class InvoiceReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Binds from route or query; defaults to 0 if never set.
        /// </summary>
        [FromRouteOrQuery] public int InvoiceId { get; set; }
    }
}
