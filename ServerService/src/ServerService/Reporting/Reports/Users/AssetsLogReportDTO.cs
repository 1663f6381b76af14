using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    public class AssetsLogReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// Rows is null until assigned; check it before enumerating.
        /// </summary>
        public List<AssetsLogReportRowDTO> Rows { get; set; }
    }
}
