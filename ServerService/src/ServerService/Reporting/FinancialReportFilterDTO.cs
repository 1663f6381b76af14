using System;
using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting
{
    public class FinancialReportFilterDTO
    {
        public FinancialReportTypes FinancialReportType { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// These two bind from the route or the query. Null means not given.
        /// </summary>
        [FromRouteOrQuery] public int? OperatorId { get; set; }
        [FromRouteOrQuery] public int? RegisterId { get; set; }
    }
}
