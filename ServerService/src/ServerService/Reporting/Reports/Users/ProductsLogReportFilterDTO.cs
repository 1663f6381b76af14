using System;

namespace ServerService.Reporting.Reports.Users
{
    public class ProductsLogReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// ProductId and OperatorId are nullable; null means no value was supplied.
        /// </summary>
        [FromRouteOrQuery] public int? ProductId { get; set; }
        [FromRouteOrQuery] public int? OperatorId { get; set; }
    }
}
