using System;

namespace ServerService.Reporting.Reports.Users
{
    public class UserReportFilterDTO : UserReportFilterBaseDTO
    {
        /// <summary>
        /// Nullable FilterDateFrom and FilterDateTo sit beside the base DateFrom and DateTo.
        /// </summary>
        public DateTime? FilterDateFrom { get; set; }
        public DateTime? FilterDateTo { get; set; }
        public string? UserName { get; set; }
    }
}
