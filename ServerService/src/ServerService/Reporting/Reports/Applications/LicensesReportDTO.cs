using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class LicensesReportDTO
    {
        public string License { get; set; }
        public string LicenseType { get; set; }
        public DateTime Date { get; set; }
        public List<object> HostsReports { get; set; }
        /// <summary>
        /// Records starts as an empty list, so adding needs no null check; HostsReports starts
        /// null.
        /// </summary>
        public List<LicenseReportDTO> Records { get; set; } = new List<LicenseReportDTO>();
    }
}
