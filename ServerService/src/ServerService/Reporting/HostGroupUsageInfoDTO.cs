using System.Collections.Generic;

namespace ServerService.Reporting
{
    public class HostGroupUsageInfoDTO
    {
        public int HostGroupId { get; set; }
        public string HostGroupName { get; set; }
        public decimal TotalEstimatedRevenue { get; set; }
        public long TotalMinutesUsed { get; set; }
        /// <summary>
        /// TotalMinutes and TotalHoursUsed are text, while TotalMinutesUsed is the numeric count.
        /// </summary>
        public string TotalMinutes { get; set; }
        public string TotalHoursUsed { get; set; }
        public decimal UtilizationPercentage { get; set; }
        /// <summary>
        /// The estimations list starts empty, but UtilizationChart starts null.
        /// </summary>
        public List<GroupSessionsEstimationDTO> GroupSessionsEstimations { get; set; } = new();
        public List<PeriodUtilizationChartRecordDTO> UtilizationChart { get; set; }
    }
}
