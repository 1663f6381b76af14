using System;

namespace ServerService.Reporting.Reports.Users
{
    public class SessionsLogReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        [FromRouteOrQuery] public int? UserId { get; set; }
        /// <summary>
        /// UserName has no FromRouteOrQuery mark, unlike the id filters beside it.
        /// </summary>
        public string? UserName { get; set; }
        [FromRouteOrQuery] public int? HostId { get; set; }
        [FromRouteOrQuery] public int? OperatorId { get; set; }
    }
}
