using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting
{
    public class ZReportDTO : FinancialReportDTO
    {
        /// <summary>
        /// Z is null until assigned; everything else comes from FinancialReportDTO.
        /// </summary>
        public ZDTO Z { get; set; }
    }
}
