using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting
{
    public enum ReportChartPeriodType
    {
        Hour,
        Day,
        Week,
        Month,
        Year,
        Daily,
        Monthly,
        /// <summary>
        /// HOUR, DAY and MONTH alias Hour, Day and Month: values 0, 1 and 3.
        /// </summary>
        HOUR = Hour,
        DAY = Day,
        MONTH = Month,
    }
}
