using System;
using ServerService.Reporting.Reports.Hosts;

namespace ServerService.Reporting
{
    public class HostUsageReportFilterDTO
    {
        public DateTime? DateTo { get; set; }
        public DateTime? DateFrom { get; set; }
        public HostUsageReportTypes HostUsageReportType { get; set; }
        /// <summary>
        /// Binds from the route or the query. Null means no group was given.
        /// </summary>
        [FromRouteOrQuery] public int? HostGroupId { get; set; }
    }
}
