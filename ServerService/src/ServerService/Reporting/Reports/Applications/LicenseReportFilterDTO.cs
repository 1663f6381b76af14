using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class LicenseReportFilterDTO
    {
        public string LicenseState { get; set; }
        public List<int> PartnerIds { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Only LicenseId binds from route or query. StartDate/EndDate and DateFrom/DateTo are
        /// separate pairs.
        /// </summary>
        [FromRouteOrQuery] public int LicenseId { get; set; }
        public string LicenseKey { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
