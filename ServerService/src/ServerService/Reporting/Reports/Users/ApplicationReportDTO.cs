using System;
using System.Collections.Generic;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;

namespace ServerService.Reporting.Reports.Users
{
    public class ApplicationReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// ApplicationId is non-nullable while UserId is nullable; Application may be null.
        /// </summary>
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public ApplicationInfoDTO Application { get; set; }
        public List<ExecutableExecutionSummaryDTO> Executables { get; set; }
        /// <summary>
        /// Both chart lists start empty; Executables starts null.
        /// </summary>
        public List<ChartGroupDTO> HoursPerUserGroupChart { get; set; } = new();
        public List<ChartGroupDTO> HoursPerHostGroupChart { get; set; } = new();
    }
}
