using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting
{
    /// <summary>
    /// Adds the report type to the shared financial report content.
    /// </summary>
    public class FinancialReportDTO : FinancialReportBaseDTO
    {
        public FinancialReportTypes FinancialReportType { get; set; }
    }
}
