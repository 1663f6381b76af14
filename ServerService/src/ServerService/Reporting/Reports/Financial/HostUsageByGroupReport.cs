namespace ServerService.Reporting.Reports.Financial
{
    public class HostUsageByGroupReport
    {
        public int UserGroupId { get; set; }
        /// <summary>
        /// Quantity and Total are decimals; UserSessions is an integer count.
        /// </summary>
        public decimal Quantity { get; set; }
        public decimal Total { get; set; }
        public int UserSessions { get; set; }
    }
}
