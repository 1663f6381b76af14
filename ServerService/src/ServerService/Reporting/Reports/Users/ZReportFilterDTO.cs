using System;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class ZReportFilterDTO : FinancialReportFilterDTO
    {
        /// <summary>
        /// Date is not nullable and defaults to DateTime.MinValue.
        /// </summary>
        public DateTime Date { get; set; }
    }
}
