using System;

namespace ServerService.Reporting.Reports.Applications
{
    public class DateRangeReportFilterBaseDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? HostGroupId { get; set; }
        public int? HostId { get; set; }
        /// <summary>
        /// Computed on each read. ToUniversalTime treats Unspecified kind as local and leaves Utc
        /// unchanged.
        /// </summary>
        public DateTime DateFromUtc => DateFrom.ToUniversalTime();
        public DateTime DateToUtc => DateTo.ToUniversalTime();
    }
}
