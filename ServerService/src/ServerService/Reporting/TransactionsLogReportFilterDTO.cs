using System;

namespace ServerService.Reporting
{
    public class TransactionsLogReportFilterDTO
    {
        public ReportChartPeriodType ChartPeriodType { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public DayOfWeek BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public string Range { get; set; }
        /// <summary>
        /// UserId is typed object, so any bound value is kept as it is.
        /// </summary>
        public object UserId { get; set; }
        [FromRouteOrQuery] public int? RegisterId { get; set; }
        public int? PaymentMethodId { get; set; }
        /// <summary>
        /// TransactionType is a plain int and is 0 when not supplied.
        /// </summary>
        public int TransactionType { get; set; }
    }
}
