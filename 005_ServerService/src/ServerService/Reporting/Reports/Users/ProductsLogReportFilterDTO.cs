using System;

namespace ServerService.Reporting.Reports.Users
{
    public class ProductsLogReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public int? ProductId { get; set; }
        public int? OperatorId { get; set; }
    }
}
