namespace ServerService.Reporting.Reports.Users
{
    public class OverviewReportFilterViewModel : OverviewReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        /// <summary>
        /// PeriodType is a free string rather than an enum, so any value binds.
        /// </summary>
        public string PeriodType { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
