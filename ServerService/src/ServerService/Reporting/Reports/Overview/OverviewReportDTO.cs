using System;
using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Overview
{
    public class OverviewReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// UtilizationChart and FinancialChart start null, while OperatorsStatistics and
        /// RevenuePerGroup start as empty lists.
        /// </summary>
        public List<PeriodUtilizationChartRecordDTO> UtilizationChart { get; set; }
        public List<ChartRecordDTO> FinancialChart { get; set; }
        public List<OverviewReportOperatorStatisticsDTO> OperatorsStatistics { get; set; } = new();
        public List<NamedDecimalContainerDTO> RevenuePerGroup { get; set; } = new();
        public decimal AverageRevenuePerMember { get; set; }
        public decimal AverageRevenuePerGuest { get; set; }
        public int UniqueMembersLogins { get; set; }
        /// <summary>
        /// Average usage periods are preformatted strings; average revenues and utilization are
        /// decimals.
        /// </summary>
        public string AverageMemberUsagePeriodMinutes { get; set; }
        public int UniqueGuestsLogins { get; set; }
        public string AverageGuestUsagePeriodMinutes { get; set; }
        /// <summary>
        /// MemberCounters is null until assigned.
        /// </summary>
        public MemberCountersDTO MemberCounters { get; set; }
        public decimal AverageUtilizationPercentage { get; set; }
        public decimal TotalPayInOut { get; set; }
        public decimal TotalRevenue { get; set; }
    }
}
