using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Adds the business day settings as strings, plus the output switches.
    /// </summary>
    public class ZLogReportFilterViewModel : ZLogReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
