using System;
using System.Collections.Generic;

namespace ServerService.Reporting
{
    public class StockReportDTO
    {
        /// <summary>
        /// Both dates are nullable; Products is null until assigned.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public List<ProductStockDTO> Products { get; set; }
    }
}
