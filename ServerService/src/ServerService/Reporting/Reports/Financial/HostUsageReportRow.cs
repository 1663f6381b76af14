namespace ServerService.Reporting.Reports.Financial
{
    public class HostUsageReportRow
    {
        /// <summary>
        /// Host holds text rather than an id; amounts are decimals.
        /// </summary>
        public string Host { get; set; }
        public decimal Quantity { get; set; }
        public decimal Total { get; set; }
    }
}
