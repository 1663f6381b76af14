using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class TransactionsLogReportFilterViewModel : TransactionsLogReportFilterDTO
    {
        // The report reads the business day start; a page asked without the filter form starts the day at
        // midnight, as GetBusinessDayStart does without its setting.
        public TransactionsLogReportFilterViewModel() => BusinessDayStart = "00:00";

        public string BusinessStartWeekDay { get; set; }
        public List<ListItemDTO> Operators { get; set; }
        public List<ListItemDTO> Registers { get; set; }
        public List<ListItemDTO> Users { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
