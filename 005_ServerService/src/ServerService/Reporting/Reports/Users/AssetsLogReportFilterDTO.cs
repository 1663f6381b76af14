using System;

namespace ServerService.Reporting.Reports.Users
{
    public class AssetsLogReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? AssetTypeId { get; set; }
        public int? AssetId { get; set; }
        public int? OperatorId { get; set; }
    }
}
