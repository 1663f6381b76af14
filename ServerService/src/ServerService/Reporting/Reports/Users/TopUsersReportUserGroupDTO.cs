using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class TopUsersReportUserGroupDTO
    {
        public string UserGroupName { get; set; }
        /// <summary>
        /// TopUsers has no initialiser and is null until assigned.
        /// </summary>
        public List<TopUserInfoDTO> TopUsers { get; set; }
    }
}
