using System;

namespace ServerService.Reporting.Reports.Users
{
    public class ApplicationReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? UserId { get; set; }
        public int? ApplicationId { get; set; }
    }
}
