using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class LicenseInfoDTO
    {
        public string Partner { get; set; }
        /// <summary>
        /// Lower-case members such as clients and kiosk are ordinary properties. Without a naming
        /// policy they serialize with that exact casing.
        /// </summary>
        public List<object> clients { get; set; }
        public string kiosk { get; set; }
        public List<object> tickets { get; set; }
        public string membership { get; set; }
        public string inventory { get; set; }
        public string accounting { get; set; }
        public string extra { get; set; }
        public string clients2 { get; set; }
        public List<object> Expires { get; set; }
        public DateTime RecordDate { get; set; }
        public int Type { get; set; }
        public decimal Total { get; set; }
        public int LicenseId { get; set; }
        public string LicenseName { get; set; }
        public int NumberOfActiveKeys { get; set; }
        public int NumberOfDisabledKeys { get; set; }
        /// <summary>
        /// NumberOfExecutables is a List&lt;object&gt;, null until assigned.
        /// </summary>
        public List<object> NumberOfExecutables { get; set; }
    }
}
