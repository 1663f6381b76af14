using System;
using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Applications
{
    public class LicenseReportDTO
    {
        /// <summary>
        /// Licenses and LicenseTimeChart are null until assigned; LicenseId and LicenseName sit
        /// beside the list.
        /// </summary>
        public List<LicenseInfoDTO> Licenses { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int LicenseId { get; set; }
        public string LicenseName { get; set; }
        public string LicenseUsage { get; set; }
        public List<ChartRecordDTO> LicenseTimeChart { get; set; }
    }
}
