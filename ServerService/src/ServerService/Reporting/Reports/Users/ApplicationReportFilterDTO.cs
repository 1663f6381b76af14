using System;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Inherits the date range, host filters and UTC views.
    /// </summary>
    public class ApplicationReportFilterDTO : ServerService.Reporting.Reports.Applications.DateRangeReportFilterBaseDTO
    {
        [FromRouteOrQuery] public int? UserId { get; set; }
        [FromRouteOrQuery] public int? ApplicationId { get; set; }
    }
}
