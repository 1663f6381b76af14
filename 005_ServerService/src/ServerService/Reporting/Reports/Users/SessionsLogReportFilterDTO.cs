using System;

namespace ServerService.Reporting.Reports.Users
{
    public class SessionsLogReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? UserId { get; set; }
        public string? UserName { get; set; }
        public int? HostId { get; set; }
        public int? OperatorId { get; set; }
    }
}
