using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// The date range comes from the base class. A null UserId means no user was given.
    /// </summary>
    public class ApplicationsReportFilterDTO : ServerService.Reporting.Reports.Applications.DateRangeReportFilterBaseDTO
    {
        public int? UserId { get; set; }
        public bool HideUnused { get; set; }
    }
}
