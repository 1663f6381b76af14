using ServerService.Reporting;
using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Financial
{
    public class InvoicesLogReportDTO
    {
        /// <summary>
        /// UserOperator and Register are display strings; Invoices is null until assigned.
        /// </summary>
        public string UserOperator { get; set; }
        public string Register { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public List<InvoiceDTO> Invoices { get; set; }
    }
}
