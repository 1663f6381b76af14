namespace ServerService.Reporting.Reports.Financial
{
    public class HostUsageReportHostTotals
    {
        /// <summary>
        /// HostId defaults to 0 when unset; Quantity and Value are decimals.
        /// </summary>
        public int HostId { get; set; }
        public decimal Quantity { get; set; }
        public decimal Value { get; set; }
    }
}
