using System;
using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class TopUsersReportDTO
    {
        public string TimeRange { get; set; }
        /// <summary>
        /// TopUsers and Rows have no initialiser and are null until set.
        /// </summary>
        public List<object> TopUsers { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int TopUsersNumber { get; set; }
        /// <summary>
        /// The five top lists start empty rather than null, so items can be added without a null
        /// check.
        /// </summary>
        public List<TopUsersReportUserGroupDTO> TopSessions { get; set; } = new();
        public List<TopUsersReportUserGroupDTO> TopSessionDuration { get; set; } = new();
        public List<TopUsersReportUserGroupDTO> TopSpenders { get; set; } = new();
        public List<TopUsersReportUserGroupDTO> TopPointEarners { get; set; } = new();
        public List<TopUsersReportUserGroupDTO> TopPointSpenders { get; set; } = new();
        public MemberCountersDTO MemberCounters { get; set; }
        public List<object> Rows { get; set; }
        public string ResultsSummary { get; set; }
    }
}
