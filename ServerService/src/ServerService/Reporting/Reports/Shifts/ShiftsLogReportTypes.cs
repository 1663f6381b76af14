using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Shifts
{
    public enum ShiftsLogReportTypes
    {
        /// <summary>
        /// Shifts is 0, so an unset type means Shifts.
        /// </summary>
        Shifts,
        Sessions,
    }
}
