namespace ServerService.Reporting.Reports.Overview
{
    public class OverviewReportOperatorStatisticsDTO
    {
        public int OperatorId { get; set; }
        public string OperatorName { get; set; }
        /// <summary>
        /// HoursWorked and HoursSold are display strings. MinutesSold is numeric and set separately
        /// from HoursSold.
        /// </summary>
        public string HoursWorked { get; set; }
        public decimal MinutesSold { get; set; }
        public string HoursSold { get; set; }
        public decimal ProductsSold { get; set; }
        public decimal TimeOffersSold { get; set; }
        public decimal BundlesSold { get; set; }
        public int Voids { get; set; }
        public decimal RegisterTransactionsTotal { get; set; }
        public decimal Revenue { get; set; }
    }
}
