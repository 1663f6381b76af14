using System;

namespace ServerService.Reporting
{
    public class ApplicationsReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? UserId { get; set; }
        public bool HideUnused { get; set; }
    }
}
