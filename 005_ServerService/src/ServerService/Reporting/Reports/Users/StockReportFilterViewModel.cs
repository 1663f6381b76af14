using System;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class StockReportFilterViewModel : StockReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
