using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    public class SessionsLogReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// UserId is 0 when not set, while HostId and OperatorId are null then.
        /// </summary>
        public int? HostId { get; set; }
        public string HostName { get; set; }
        public int? OperatorId { get; set; }
        public string OperatorName { get; set; }
        public List<UserLoginSessionInfo> Sessions { get; set; }
    }
}
