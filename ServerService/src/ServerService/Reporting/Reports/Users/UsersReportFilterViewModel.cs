using System.Collections.Generic;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Hosts;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Derives from the base filter, not UserReportFilterDTO, so it declares its own UserName.
    /// </summary>
    public class UsersReportFilterViewModel : UserReportFilterBaseDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> Users { get; set; }
        /// <summary>
        /// TopUsersNumber is a plain int and is 0 unless given.
        /// </summary>
        public int TopUsersNumber { get; set; }
        public UserReportTypes UserReportType { get; set; }
        public string? UserName { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
