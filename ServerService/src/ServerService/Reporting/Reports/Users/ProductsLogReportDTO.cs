using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Rows has no initialiser and is null until set.
    /// </summary>
    public class ProductsLogReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public List<ProductsLogReportRowDTO> Rows { get; set; }
    }
}
