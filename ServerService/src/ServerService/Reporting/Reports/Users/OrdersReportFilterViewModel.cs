using System.Collections.Generic;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Hosts;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Users and Operators fill the filter choices; Pdf and Partial stay null unless supplied.
    /// </summary>
    public class OrdersReportFilterViewModel : OrdersReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> Users { get; set; }
        public List<ListItemDTO> Operators { get; set; }
        /// <summary>
        /// OrdersLogReportType is not nullable, so when unset it holds the enum's zero value.
        /// </summary>
        public OrdersLogReportTypes OrdersLogReportType { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
