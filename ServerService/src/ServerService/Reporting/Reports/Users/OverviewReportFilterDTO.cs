using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Declares no members of its own; everything comes from ReportFilterDTO.
    /// </summary>
    public class OverviewReportFilterDTO : ReportFilterDTO
    {
    }
}
