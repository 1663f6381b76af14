using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    /// <summary>
    /// Products is not initialized, so it is null until assigned.
    /// </summary>
    public class ProductsReportDTO
    {
        public List<ProductReportDTO> Products { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
    }
}
