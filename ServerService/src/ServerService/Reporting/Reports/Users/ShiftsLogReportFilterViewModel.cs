using System.Collections.Generic;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Shifts;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Operators and Registers fill the filter choices; Pdf and Partial stay null unless supplied.
    /// </summary>
    public class ShiftsLogReportFilterViewModel : ShiftsLogReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> Operators { get; set; }
        public List<ListItemDTO> Registers { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
