using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Hosts
{
    public enum UserReportTypes
    {
        /// <summary>
        /// TopUsers is 0, so an unset value means TopUsers.
        /// </summary>
        TopUsers,
        User,
    }
}
