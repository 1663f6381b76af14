using System.Collections.Generic;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Applications and Licenses fill the filter choices; Pdf and Partial stay null unless
    /// supplied.
    /// </summary>
    public class LicensesReportFilterViewModel : LicensesReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> Applications { get; set; }
        public List<ListItemDTO> Licenses { get; set; }
        /// <summary>
        /// HideUnused is a plain bool, so it is false when not sent.
        /// </summary>
        public bool HideUnused { get; set; }
        /// <summary>
        /// A null LicenseId means no license id was supplied.
        /// </summary>
        public int? LicenseId { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
