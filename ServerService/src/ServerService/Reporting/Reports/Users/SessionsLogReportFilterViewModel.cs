using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Users, Hosts and Operators fill the three filter choices; Pdf and Partial stay null unless
    /// given.
    /// </summary>
    public class SessionsLogReportFilterViewModel : SessionsLogReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> Users { get; set; }
        public List<ListItemDTO> Hosts { get; set; }
        public List<ListItemDTO> Operators { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
