using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// ProductId is nullable, so "not set" is distinct from product 0.
    /// </summary>
    public class ProductsReportFilterDTO
    {
        public ReportChartPeriodType ChartPeriodType { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public DayOfWeek BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public int? ProductId { get; set; }
    }
}
