using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class ApplicationsReportFilterViewModel : ApplicationsReportFilterDTO
    {
        /// <summary>
        /// Week day and day start are strings here, unlike the DayOfWeek used elsewhere. Pdf and
        /// Partial are nullable.
        /// </summary>
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> Applications { get; set; }
        public int? ApplicationId { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
