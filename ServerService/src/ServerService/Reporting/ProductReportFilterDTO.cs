using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// ProductId is the only member marked to bind from route or query. Period and ChartPeriodType,
    /// like FirstDayOfWeek and BusinessStartWeekDay, are independent and set separately.
    /// </summary>
    public class ProductReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public ReportChartPeriodType ChartPeriodType { get; set; }
        public string BusinessDayStart { get; set; }
        public DayOfWeek BusinessStartWeekDay { get; set; }
        [FromRouteOrQuery] public int ProductId { get; set; }
        public List<StockTransactionDTO> StockTransactions { get; set; }
        public decimal LastQuantity { get; set; }
        public bool IncludeBundles { get; set; }
        public int? Start { get; set; }
        public int? End { get; set; }
        public ReportChartPeriodType Period { get; set; }
        public DayOfWeek FirstDayOfWeek { get; set; }
        public bool IncludeTax { get; set; }
        public bool IncludeDiscount { get; set; }
        public List<object> FetchStockTransactions { get; set; }
        public int? UserId { get; set; }
    }
}
