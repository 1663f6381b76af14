using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class ApplicationsReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// UserId is nullable; Applications is null until assigned.
        /// </summary>
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public List<ApplicationInfoDTO> Applications { get; set; }
    }
}
