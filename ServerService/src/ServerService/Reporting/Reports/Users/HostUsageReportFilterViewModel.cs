using System;
using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// HostGroups fills the host group choice; Pdf and Partial stay null unless supplied.
    /// </summary>
    public class HostUsageReportFilterViewModel : HostUsageReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> HostGroups { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
