using System;

namespace ServerService.Reporting.Reports.Applications
{
    public class DateRangeReportFilterBaseDTO
    {
        public DateTime DateFromUtc { get; set; }
        public DateTime DateToUtc { get; set; }
        public int HostGroupId { get; set; }
        public int HostId { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
    }
}
