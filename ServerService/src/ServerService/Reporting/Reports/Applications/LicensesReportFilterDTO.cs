using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class LicensesReportFilterDTO
    {
        /// <summary>
        /// LicenseKey is an array, so several keys fit. StartDateTicks and EndDateTicks are untyped
        /// lists, separate from StartDate and EndDate.
        /// </summary>
        public string[] LicenseKey { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public string HostLicense { get; set; }
        public List<int> SelectedHostIds { get; set; }
        public List<object> StartDateTicks { get; set; }
        public List<object> EndDateTicks { get; set; }
    }
}
