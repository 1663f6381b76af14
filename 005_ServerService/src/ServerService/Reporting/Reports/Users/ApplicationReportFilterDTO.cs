using System;

namespace ServerService.Reporting.Reports.Users
{
    public class ApplicationReportFilterDTO : ServerService.Reporting.Reports.Applications.DateRangeReportFilterBaseDTO
    {
        public int? UserId { get; set; }
        public int? ApplicationId { get; set; }
    }
}
