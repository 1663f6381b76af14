using ServerService.Reporting.Reports.Financial;

namespace ServerService.Reporting
{
    public class ZLogReportFilterDTO : TotalsByDateRangeReportFilterDTO
    {
        public string RegisterNamber { get; set; }
        /// <summary>
        /// DateOn is a string, not a DateTime; OperatorId is 0 when not given.
        /// </summary>
        public string DateOn { get; set; }
        public int OperatorId { get; set; }
    }
}
