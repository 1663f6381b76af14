using System;
using System.Collections.Generic;
using ServerService.Reporting.Reports.Hosts;

namespace ServerService.Reporting
{
    /// <summary>
    /// The dates and HostGroupId are nullable, so a report may have no fixed range or group.
    /// HostGroups starts empty.
    /// </summary>
    public class HostUsageReportDTO
    {
        public string ReportTitle { get; set; }
        public decimal HostTotals { get; set; }
        public List<object> Rows { get; set; }
        public int UserSessions { get; set; }
        public string UsageByGroup { get; set; }
        public string Chart { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public HostUsageReportTypes HostUsageReportType { get; set; }
        public int? HostGroupId { get; set; }
        public string HostGroupName { get; set; }
        public List<HostGroupUsageInfoDTO> HostGroups { get; set; } = new();
        public string TotalHoursUsed { get; set; }
        public decimal TotalEstimatedRevenue { get; set; }
    }
}
